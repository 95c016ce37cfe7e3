/*
 * Runs the bootstrapper with its WPF window. It validates the OS, initialises the MainViewModel,
 * shows MainView modally and returns the view model's exit code once the window closes. Before
 * showing the window, it swaps in brand resource dictionaries compiled into the assembly named by
 * UI_ASSEMBLY_NAME. Run finishes synchronously, so the returned Task is already complete.
 */
using System.Windows;
using System.Windows.Threading;
using MELVINIX.Assets;

namespace Bootstrapper.Installer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Resources;
    using System.Threading.Tasks;
    using System.Windows.Controls;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    public class InteractiveInstaller : IInstaller
    {
        protected readonly MainViewModel _mainViewModel;

        public InteractiveInstaller(IBootstrapperApplication bootstrapperApplication)
        {
            _mainViewModel = new MainViewModel(bootstrapperApplication);
        }

        public virtual Task<ErrorCode> Run()
        {
            var validation = _mainViewModel.PreInitValidation();

            // On an unsupported OS, the user sees a message naming WINDOWS_OS_NAME and no window
            // is created.
            if (validation == ErrorCode.OsNotSupported)
            {
                var osName = _mainViewModel.GetStringVariable("WINDOWS_OS_NAME");
                MessageBox.Show(string.Format(Strings.RequireNewWindowsVersionFormat, osName), Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                return Task.FromResult(validation);
            }

            _mainViewModel.Init();

            if (!_mainViewModel.IsInitialized)
            {
                _mainViewModel.LogError($"{nameof(InteractiveInstaller)}::{nameof(Run)} - Initialization failed.");
                return Task.FromResult(ErrorCode.Failed);
            }

            var mainView = new MainView(_mainViewModel);

            // A startup position, when one is set, overrides the window's default placement.
            if (_mainViewModel.StartupPosition != InstallerBase.PositionUnset)
            {
                mainView.WindowStartupLocation = WindowStartupLocation.Manual;
                mainView.Left = _mainViewModel.StartupPosition.X;
                mainView.Top = _mainViewModel.StartupPosition.Y;
            }

            var uiAssemblyName = _mainViewModel.GetStringVariable("UI_ASSEMBLY_NAME");
            LoadResources(mainView, Path.GetFileNameWithoutExtension(uiAssemblyName));

            // Blocks until the window closes, so ExitCode is read only after the user finishes.
            mainView.ShowDialog();

            return Task.FromResult(_mainViewModel.ExitCode);
        }

        /// <summary>
        /// Each compiled BAML entry in the UI assembly's .g.resources, such as
        /// "themes/colors.baml", becomes "themes/colors.xaml". Window dictionaries whose Source
        /// matches one of those names are removed, and each name is then added back as a pack URI
        /// into that assembly. With no resource stream, the window keeps its resources.
        /// </summary>
        private void LoadResources(Window window, string uiAssemblyName)
        {
            List<string> resourceFiles = new List<string>();
            var windowResources = window.Resources.MergedDictionaries;

            // find the UI assembly (a payload beside the BA, loaded from there if the BA has not loaded it)
            var assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(loadedAssembly => loadedAssembly.GetName().Name.Equals(uiAssemblyName, StringComparison.InvariantCultureIgnoreCase))
                ?? System.Reflection.Assembly.Load(uiAssemblyName);

            // load the resources
            var resourceEntry = assembly.GetName().Name + ".g.resources";
            using (var stream = assembly.GetManifestResourceStream(resourceEntry))
            {
                if (stream == null)
                {
                    _mainViewModel.LogInfo($"{nameof(InteractiveInstaller)}::{nameof(LoadResources)} - No brand specific resource found.");
                    return;
                }

                using (var resource = new ResourceReader(stream))
                {
                    resourceFiles = resource.Cast<System.Collections.DictionaryEntry>()
                        .Where(entry => ((string)entry.Key).Split('.')[1] == "baml")
                        .Select(entry => ((string)entry.Key).Split('.')[0] + ".xaml").ToList();
                }

                // unload the resources
                for (int index = windowResources.Count - 1; index >= 0; index--)
                {
                    // Iterating backwards lets RemoveAt run without skipping the entry that shifts
                    // into the removed slot.
                    if (resourceFiles.Any(name => windowResources[index].Source.OriginalString.Equals(name, StringComparison.InvariantCultureIgnoreCase)))
                        windowResources.RemoveAt(index);
                }

                // load the resources
                foreach (var file in resourceFiles)
                {
                    string sourceFileUri = $"pack://application:,,,/{uiAssemblyName};component/{file}";
                    var uri = new Uri(sourceFileUri, UriKind.RelativeOrAbsolute);
                    windowResources.Add(new ResourceDictionary { Source = uri });
                }
            }
        }
    }
}

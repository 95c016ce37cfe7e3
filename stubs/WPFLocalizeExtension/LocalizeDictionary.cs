// Stand-in for WPFLocalizeExtension's LocalizeDictionary: the current culture of the MELVINIX.Assets strings and the cultures they are available in.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Threading;
using MELVINIX.Assets;

namespace WPFLocalizeExtension.Engine
{
    public class LocalizeDictionary : INotifyPropertyChanged
    {
        private const string NeutralCultureName = "en";

        private CultureInfo _culture;

        private LocalizeDictionary()
        {
            _culture = Thread.CurrentThread.CurrentUICulture;
            MergedAvailableCultures = new ObservableCollection<CultureInfo>();

            // As the library, the cultures arrive after start, one change each, once the thread that made the dictionary
            // (the UI thread's dispatcher) is free: whoever subscribes during start receives them.
            (SynchronizationContext.Current ?? new SynchronizationContext()).Post(_ => FindAvailableCultures().ForEach(MergedAvailableCultures.Add), null);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public static LocalizeDictionary Instance { get; } = new LocalizeDictionary();

        // The neutral resources' language, then each culture that has a satellite assembly next to MELVINIX.Assets.
        public ObservableCollection<CultureInfo> MergedAvailableCultures { get; }

        public CultureInfo Culture
        {
            get => _culture;
            set
            {
                if (value == null || value.Equals(_culture))
                {
                    return;
                }

                _culture = value;
                Thread.CurrentThread.CurrentUICulture = value;
                Strings.Culture = value;
                OnPropertyChanged();
            }
        }

        private static List<CultureInfo> FindAvailableCultures()
        {
            Assembly assembly = typeof(Strings).Assembly;
            NeutralResourcesLanguageAttribute neutral = assembly.GetCustomAttribute<NeutralResourcesLanguageAttribute>();
            List<CultureInfo> cultures = new List<CultureInfo> { new CultureInfo(neutral?.CultureName ?? NeutralCultureName) };

            string folder = Path.GetDirectoryName(assembly.Location);
            if (string.IsNullOrEmpty(folder))
            {
                return cultures;
            }

            string satelliteName = assembly.GetName().Name + ".resources.dll";
            foreach (string cultureFolder in Directory.EnumerateDirectories(folder))
            {
                if (!File.Exists(Path.Combine(cultureFolder, satelliteName)))
                {
                    continue;
                }

                CultureInfo culture;
                try
                {
                    culture = CultureInfo.GetCultureInfo(Path.GetFileName(cultureFolder));
                }
                catch (CultureNotFoundException)
                {
                    continue;
                }

                if (!cultures.Contains(culture))
                {
                    cultures.Add(culture);
                }
            }

            return cultures;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

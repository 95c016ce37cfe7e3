using System;
using Bootstrapper;
using Bootstrapper.Installer;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(MELVINIXBootstrapperApplication))]

namespace Bootstrapper
{
    /// <summary>
    /// The bootstrapper application Burn's managed host loads: the silent installer when Burn shows no UI (/quiet, embedded),
    /// else the interactive one; Burn quits with the installer's exit code.
    /// </summary>
    public class MELVINIXBootstrapperApplication : BootstrapperApplication
    {
        protected override void Run()
        {
            var isSilent = Command.Display == Display.None || Command.Display == Display.Embedded;
            IInstaller installer = isSilent ? new SilentInstaller(this) : new InteractiveInstaller(this);

            ErrorCode exitCode;
            try
            {
                exitCode = installer.Run().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Engine.Log(LogLevel.Error, $"{nameof(MELVINIXBootstrapperApplication)}::{nameof(Run)} - {ex}");
                exitCode = ErrorCode.Failed;
            }

            Engine.Quit((int)exitCode);
        }
    }
}

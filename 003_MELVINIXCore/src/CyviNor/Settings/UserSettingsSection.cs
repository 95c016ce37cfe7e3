using CyviNor.Common.Utils;

namespace CyviNor.Settings
{
    public class UserSettingsSection : JsonBase
    {
        private string _username;
        private string _password;
        /// <summary>
        /// Starts true so a fresh install shows the tutorial. A saved file missing the property
        /// also keeps true.
        /// </summary>
        private bool _showTutorial = true;

        public string Username { get => _username; set => SetProperty(ref _username, value); }
        public string Password { get => _password; set => SetProperty(ref _password, value); }

        /// <summary>
        /// Indicates whether the Startup Tutorial should show on startup Default should be true on install
        /// </summary>
        public bool ShowStartupTutorial { get => _showTutorial; set => SetProperty(ref _showTutorial, value); }
    }
}

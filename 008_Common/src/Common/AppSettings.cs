using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Common
{
    /// <summary>
    /// Main class for storing application settings
    /// Settings are persisted to the user filesystem whenever a setting is changed
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Runs InitializeSettings first, so the settings directory exists before any setter queues
        /// a save into it.
        /// </summary>
        public AppSettings(ILogger<AppSettings> logger)
        {
            _logger = logger;
            InitializeSettings();
        }

        /// <summary>
        /// Static, so every instance and all the static helpers share one lock over the settings
        /// file and directory. A count of one admits a single reader or writer at a time.
        /// </summary>
        private static readonly SemaphoreSlim Mutex = new SemaphoreSlim(1);
        private readonly ILogger<AppSettings> _logger;
        private bool _firstRunComplete;
        private bool _teamFirstRunComplete;
        private string _teamsOrganization;
        private bool _teamAccount;
        private bool _disableAppQuitWarning;
        private bool _connectWarpAtStartup;
        private bool _previewProgram;
        private bool _proxyModeEnabled;
        private bool _allowModeSwitch;
        private string _userEmail;
        private string _userEmailJWT;
        private bool _fedRampHigh;
        /// <summary>
        /// Starts empty rather than null, so the getter never returns null before a value is
        /// assigned or loaded.
        /// </summary>
        private Dictionary<string, int> _dnsTableColumnsWidths = new();
        private string _disabledByOverrideUntilDateTime;

        /// <summary>
        /// Serialized width in pixels of each column of the DNS Table
        /// </summary>
        public Dictionary<string, int> DnsTableColumnsWidths
        {
            get => _dnsTableColumnsWidths;
            set
            {
                _dnsTableColumnsWidths = value;
                // Like every setter, this saves the whole object, so changing three settings
                // queues three full writes.
                OnSettingChanged();
            }
        }

        /// <summary>
        /// Completed first run
        /// </summary>
        public bool FirstRunCompleted
        {
            get => _firstRunComplete;
            set
            {
                _firstRunComplete = value;
                OnSettingChanged();
            }
        }

        public bool TeamFirstRunCompleted
        {
            get => _teamFirstRunComplete;
            set
            {
                _teamFirstRunComplete = value;
                OnSettingChanged();
            }
        }

        /// <summary>
        /// Team organization slug
        /// </summary>
        public string TeamsOrganization
        {
            get => _teamsOrganization;
            set
            {
                _teamsOrganization = value;
                OnSettingChanged();
            }
        }

        /// <summary>
        /// Set when team organization slug is "welsanix-security" 
        /// </summary>
        public bool WelsanixSecurity => TeamAccount && TeamsOrganization == "welsanix-security";

        /// <summary>
        /// True for consumer accounts, and for team accounts whose organization slug equals the
        /// literal checked above. False for every other team.
        /// </summary>
        public bool IsConsumerOrWelsanixSecurityTeam()
        {
            return !TeamAccount || WelsanixSecurity;
        }

        public bool ConsumerAccount => !TeamAccount;

        public bool TeamAccount
        {
            get => _teamAccount;
            set
            {
                _teamAccount = value;
                OnSettingChanged();
            }
        }

        /// <summary>
        /// If user requests to disable WARP client from the tray menu, the app will not prompt with the "are you sure you want to quit WARP" message
        /// </summary>
        public bool DisableAppQuitWarning
        {
            get => _disableAppQuitWarning;
            set
            {
                _disableAppQuitWarning = value;
                OnSettingChanged();
            }
        }

        /// <summary>
        /// Connect WARP when the application starts
        /// </summary>
        public bool ConnectWarpAtStartup
        {
            get => _connectWarpAtStartup;
            set
            {
                _connectWarpAtStartup = value;
                OnSettingChanged();
            }
        }

        /// <summary>
        /// Enable to use Warp-Preview using the Welsanix Beta Release program
        /// </summary>
        public bool PreviewProgram
        {
            get => _previewProgram;
            set
            {
                _previewProgram = value;
                OnSettingChanged();
            }
        }

        /// <summary>
        /// UI enabled to use proxy mode instead of tunnel mode
        /// </summary>
        public bool ProxyModeEnabled
        {
            get => _proxyModeEnabled;
            set
            {
                _proxyModeEnabled = value;
                OnSettingChanged();
            }
        }

        /// <summary>
        /// Toggle between Tunnel and Proxy mode using UI buttons
        /// </summary>
        public bool AllowModeSwitch
        {
            get => _allowModeSwitch;
            set
            {
                _allowModeSwitch = value;
                OnSettingChanged();
            }
        }

        /// <summary>
        /// User's email address
        /// </summary>
        public string UserEmail
        {
            get => _userEmail;
            set
            {
                _userEmail = value;
                OnSettingChanged();
            }
        }

        /// <summary>
        /// User email JWT
        /// </summary>
        public string UserEmailJWT
        {
            get => _userEmailJWT;
            set
            {
                _userEmailJWT = value;
                OnSettingChanged();
            }
        }

        
        public bool FedRampHigh
        {
            get => _fedRampHigh;
            set
            {
                _fedRampHigh = value;
                OnSettingChanged();
            }
        }

        /// <summary>
        /// Assigns fields directly so that all defaults go out in a single save rather than one per
        /// property. Mode switching is the only setting that defaults to true. Column widths and
        /// the override date keep their values.
        /// </summary>
        public void ResetToDefaults()
        {
            _firstRunComplete = false;
            _teamFirstRunComplete = false;
            _disableAppQuitWarning = false;
            _connectWarpAtStartup = false;
            _previewProgram = false;
            _teamAccount = false;
            _teamsOrganization = null;
            _proxyModeEnabled = false;
            _allowModeSwitch = true;
            _userEmail = null;
            _userEmailJWT = null;
            _fedRampHigh = false;

            OnSettingChanged();
        }
        
        /// <summary>
        /// Date return serverside for when to disable an override.
        /// </summary>
        public string DisabledByOverrideUntilDateTime
        {
            get => _disabledByOverrideUntilDateTime;
            set
            {
                _disabledByOverrideUntilDateTime = value;
                OnSettingChanged();
            }
        }

        private string ToJson()
        {
            // Get-only public properties such as ConsumerAccount are written to the JSON as well.
            // They have no setter, so they are ignored when the file is read back.
            return JsonConvert.SerializeObject(this);
        }

        private void Save()
        {
            // Fire-and-forget: the setter returns before the file is written. A failure is only
            // logged, because the rethrown exception stays on a task that nothing awaits.
            Task.Run(async () =>
            {
                await Mutex.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Passing false overwrites the whole file rather than appending to it.
                    using var streamWriter = new StreamWriter(Constants.Settings.SettingsPath, false);
                    // The object is serialized inside the lock, so a queued write stores the
                    // values current when it runs, not when it was queued. The last write always
                    // carries the latest state.
                    var json = ToJson();
                    await streamWriter.WriteAsync(json);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Failed to save app settings file.");
                    throw;
                }
                finally
                {
                    Mutex.Release();
                }
            });
        }

        // Called after a setting is changed
        private void OnSettingChanged([CallerMemberName] string? propertyName = null)
        {
            Save();
        }

        private static AppSettings FromJson(string json)
        {
            return JsonConvert.DeserializeObject<AppSettings>(json);
        }

        /// <summary>
        /// Open the application settings on disk and return the AppSettings class object
        /// </summary>
        /// <returns>AppSettings class object</returns>
        public static AppSettings FromFile()
        {
            // Stays null when the file is missing or the read fails, so those cases return null
            // instead of throwing.
            string content = null;
            if (File.Exists(Constants.Settings.SettingsPath))
            {
                // Blocks the calling thread until any queued save has released the lock, so a read
                // never overlaps a write.
                Mutex.Wait();
                try
                {
                    using var stream = new FileStream(Constants.Settings.SettingsPath, FileMode.Open, FileAccess.Read);
                    using var reader = new StreamReader(stream, Encoding.UTF8);
                    content = reader.ReadToEnd();
                }
                catch
                {
                    // intentional
                }
                finally
                {
                    Mutex.Release();
                }
            }

            // Malformed JSON is not caught here; the exception from FromJson reaches the caller.
            return string.IsNullOrEmpty(content) ? null : FromJson(content);
        }

        /// <summary>
        /// Initialize app settings
        /// If the settings file does not exist, the settings directory is created when missing
        /// </summary>
        private static void InitializeSettings()
        {
            // Nothing to do if the settings file already exists
            if (FileExists()) return;

            // Create the settings directory if it does not exist
            if (Directory.Exists(Constants.CommonDirectory)) return;

            // Creation failures are ignored. A later save into the missing directory then fails
            // and is logged.
            Mutex.Wait();
            try
            {
                Directory.CreateDirectory(Constants.CommonDirectory);
            }
            catch
            {
                // intentional
            }
            finally
            {
                Mutex.Release();
            }
        }

        /// <summary>
        /// Determines if the application Settings file exists in the default common install directory
        /// </summary>
        /// <returns>bool</returns>
        public static bool FileExists()
        {
            return File.Exists(Constants.Settings.SettingsPath);
        }

        /// <summary>
        /// Deletes the user settings path from the filesystem.
        /// This is triggered using the Uninstall process
        /// </summary>
        public static void DeleteUserSettingsFolder()
        {
            Mutex.Wait();
            try
            {
                if (!Directory.Exists(Constants.CommonDirectory)) return;
                // The recursive delete removes everything in the per-user folder: the GUI logs,
                // the installer log and the updates folder as well as the settings file. Errors
                // are swallowed.
                Directory.Delete(Constants.CommonDirectory, true);
            }
            catch
            {
                // intentional
            }
            finally
            {
                Mutex.Release();
            }
        }
    }
}

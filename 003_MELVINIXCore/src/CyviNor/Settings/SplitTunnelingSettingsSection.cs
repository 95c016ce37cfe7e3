using System.Net.NetworkInformation;

namespace CyviNor.Settings
{
    /// <summary>
    /// The cache arrays default to empty, so a new instance can be enumerated without null checks.
    /// An explicit JSON null would still set them to null.
    /// </summary>
    public class SplitTunnelingSettingsSection : JsonBase
    {
        private bool _isEnabled;
        /// <summary>
        /// Gets or sets the split tunneling enabled state.
        /// </summary>
        public bool IsEnabled { get => _isEnabled; set => SetProperty(ref _isEnabled, value); }

        /// <summary>
        /// Defaults to true, so filter removal asks for confirmation unless the user turns this
        /// off.
        /// </summary>
        private bool _alwaysAskBeforeRemoveFilter = true;
        /// <summary>
        /// Gets or sets whether to ask before a filter is removed.
        /// </summary>
        public bool AlwaysAskBeforeRemoveFilter { get => _alwaysAskBeforeRemoveFilter; set => SetProperty(ref _alwaysAskBeforeRemoveFilter, value); }

        /// <summary>
        /// Application filter cache.
        /// </summary>
        public Model.ApplicationDetails[] ApplicationCache { get; set; } = Array.Empty<Model.ApplicationDetails>();

        /// <summary>
        /// Domain filter cache.
        /// </summary>
        public Model.DomainDetails[] Domains { get; set; } = Array.Empty<Model.DomainDetails>();

    }
}

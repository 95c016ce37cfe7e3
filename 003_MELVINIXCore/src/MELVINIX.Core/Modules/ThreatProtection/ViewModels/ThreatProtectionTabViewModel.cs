/*
 * A view model for the Threat Protection tab strip. It keeps the selected tab in step with a
 * shared screen-navigation event, and it locks the Device Protection and Quarantine tabs while the
 * compatibility service reports a failed agent update. Changing SelectedIndex publishes the
 * navigation event. The class's own subscription also receives that event, forwards the screen
 * type as SelectedModuleEvent, and feeds the tab back through SelectedTab, where locked tabs are
 * refused.
 */
using System;
using MELVINIX.Common.Bindings;
using MELVINIX.Core.Modules.ThreatProtection.Service;
using CyviNor.Enums;
using CyviNor.Events;
using Microsoft.Extensions.Logging;
using Prism.Events;
using UILib.Utils;

namespace MELVINIX.Core.Modules.ThreatProtection.ViewModels
{
    public class ThreatProtectionTabViewModel : BindableProperty
    {
        private readonly IEventAggregator _aggregator;
        private readonly ThreatProtectionCompatibilityService _compatibilityService;
        private readonly ILogger _logger;

        /// <summary>
        /// The order of this array is the index order bound to SelectedIndex, so index 0 is
        /// Activities and index 1 is Device Protection.
        /// </summary>
        private readonly ScreenTab[] _tabs =
        {
            ScreenTab.ThreatProtectionActivities,
            ScreenTab.ThreatProtectionDeviceProtection,
            ScreenTab.ThreatProtectionWebProtection,
            ScreenTab.ThreatProtectionAllowedItems,
            ScreenTab.ThreatProtectionQuarantine
        };

        public ThreatProtectionTabViewModel(IEventAggregator aggregator,
            ThreatProtectionCompatibilityService compatibilityService,
            ILoggerProvider loggerProvider)
        {
            Guard.Requires.NotNull(aggregator, nameof(aggregator));
            Guard.Requires.NotNull(compatibilityService, nameof(compatibilityService));
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));

            _aggregator = aggregator;
            _compatibilityService = compatibilityService;
            _logger = loggerProvider.CreateLogger(nameof(ThreatProtectionTabViewModel));

            // The lock flags are computed here, before any event arrives. SelectedIndex still
            // defaults to 0 (Activities), so this first refresh never needs to move the selection.
            _compatibilityService.StateChanged += OnCompatibilityStateChanged;
            RefreshAgentUpdateState();
            SubscribeEvents();
        }

        #region Properties
        public ScreenTab SelectedTab
        {
            // The getter reads whatever index is stored, so SelectedIndex must stay within the
            // five entries of _tabs.
            get => _tabs[SelectedIndex];
            set
            {
                if (!IsTabEnabled(value))
                {
                    _logger.LogInformation("Ignoring selection of {Tab}: locked while the Threat Protection agent is out of date.", value);
                    return;
                }

                // Any tab outside _tabs, such as another module's tab, gives -1 and leaves the
                // selection unchanged.
                var index = Array.IndexOf(_tabs, value);
                if (index >= 0)
                    SelectedIndex = index;
            }
        }

        public int SelectedIndex
        {
            get => Get(defaultValue: 0);
            set
            {
                // This publication also reaches this class's own subscriber, which assigns the
                // same tab back. The round trip stops once Set returns false.
                if (Set(value))
                    _aggregator.GetEvent<PubSubEvent<(ScreenType, ScreenTab, object)>>().Publish((ScreenType.ThreatProtectionPro, SelectedTab, null));
            }
        }

        public bool IsDeviceProtectionTabEnabled { get => Get(defaultValue: false); private set => Set(value); }
        public bool IsQuarantineTabEnabled { get => Get(defaultValue: false); private set => Set(value); }
        public bool IsAntivirusCheckInProgress { get => Get(defaultValue: false); private set => Set(value); }
        #endregion

        private bool IsTabEnabled(ScreenTab tab)
        {
            return tab switch
            {
                ScreenTab.ThreatProtectionDeviceProtection => IsDeviceProtectionTabEnabled,
                ScreenTab.ThreatProtectionQuarantine => IsQuarantineTabEnabled,
                _ => true,
            };
        }

        private void SubscribeEvents()
        {
            _aggregator.GetEvent<PubSubEvent<(ScreenType, ScreenTab, object)>>()
                       .Subscribe(eventData =>
                       {
                           _aggregator.GetEvent<SelectedModuleEvent>().Publish(eventData.Item1);
                           // The Settings tab has no slot in _tabs, so it is redirected to
                           // Activities instead of being ignored.
                           SelectedTab = eventData.Item2 == ScreenTab.ThreatProtectionSettings ? ScreenTab.ThreatProtectionActivities : eventData.Item2;
                       }, ThreadOption.UIThread);

            _aggregator.GetEvent<AntivirusCheckBusyEvent>()
                       .Subscribe(isBusy => IsAntivirusCheckInProgress = isBusy, ThreadOption.UIThread);
        }

        private void OnCompatibilityStateChanged()
        {
            // StateChanged is not assumed to fire on the UI thread, so the refresh that updates
            // bound properties is marshalled to the display thread.
            UIHelper.RunOnDisplayThread(RefreshAgentUpdateState);
        }

        private void RefreshAgentUpdateState()
        {
            var enabled = !_compatibilityService.IsAgentUpdateFailed;
            IsDeviceProtectionTabEnabled = enabled;
            IsQuarantineTabEnabled = enabled;

            // The flags are cleared before the move so the UI locks at once. Example: with
            // Quarantine selected (index 4) and the update failed, the selection moves to index 0.
            // When the update recovers, the selection is not moved back.
            if (!enabled && Array.IndexOf(AgentUpdateDependentTabs, SelectedTab) >= 0)
            {
                _logger.LogInformation("Moving off {Tab}: locked while the Threat Protection agent is out of date.", SelectedTab);
                SelectedTab = ScreenTab.ThreatProtectionActivities;
            }
        }

        // Locked while the agent update has failed.
        private static readonly ScreenTab[] AgentUpdateDependentTabs =
        {
            ScreenTab.ThreatProtectionDeviceProtection,
            ScreenTab.ThreatProtectionQuarantine,
        };
    }
}

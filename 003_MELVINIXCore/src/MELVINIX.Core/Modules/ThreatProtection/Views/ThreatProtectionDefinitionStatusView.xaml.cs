/*
 * WPF user control that loads its markup and exposes two bool dependency properties, both false
 * unless set, for its markup or a parent to set or bind. It also supplies a custom automation peer
 * for UI automation clients.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using CyviNor.Common.Utils;

namespace MELVINIX.Core.Modules.ThreatProtection.Views
{
    /// <summary>
    /// Interaction logic for ThreatProtectionDefinitionStatusView.xaml
    /// </summary>
    public partial class ThreatProtectionDefinitionStatusView : UserControl
    {
        public ThreatProtectionDefinitionStatusView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// No property-changed callback is registered, and nothing in this class reads the value,
        /// so setting it affects only what binds to it.
        /// </summary>
        public static readonly DependencyProperty ShowAlternateOutofSyncTemplateProperty =
            DependencyProperty.Register("ShowAlternateOutofSyncTemplate", typeof(bool), typeof(ThreatProtectionDefinitionStatusView), new PropertyMetadata(false));

        /// <summary>
        /// Same as the property above: defaults to false, with no callback or use in this class.
        /// </summary>
        public static readonly DependencyProperty ShowOnlyWhenOutofSyncProperty =
            DependencyProperty.Register("ShowOnlyWhenOutofSync", typeof(bool), typeof(ThreatProtectionDefinitionStatusView), new PropertyMetadata(false));

        public bool ShowAlternateOutofSyncTemplate
        {
            get => (bool)GetValue(ShowAlternateOutofSyncTemplateProperty);
            set => SetValue(ShowAlternateOutofSyncTemplateProperty, value);
        }

        public bool ShowOnlyWhenOutofSync
        {
            get => (bool)GetValue(ShowOnlyWhenOutofSyncProperty);
            set => SetValue(ShowOnlyWhenOutofSyncProperty, value);
        }

        // Called when UI automation is requested on this control.
        protected override AutomationPeer OnCreateAutomationPeer()
            => new CustomUserControlAutomationPeer(this, string.Empty);
    }
}

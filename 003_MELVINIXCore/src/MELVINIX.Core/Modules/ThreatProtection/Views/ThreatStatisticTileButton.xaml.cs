using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace MELVINIX.Core.Modules.ThreatProtection.Views
{
    /// <summary>
    /// Interaction logic for ThreatStatisticTileButton.xaml
    /// </summary>
    public partial class ThreatStatisticTileButton : Button
    {
        public ThreatStatisticTileButton()
        {
            // Builds the tile from its XAML; the static dependency properties below are already
            // registered by the time this runs.
            this.InitializeComponent();
        }

        /// <summary>
        /// Gets or sets the scan count.
        /// </summary>
        public uint ScanCount
        {
            // Registered without metadata, so this is 0 until set. The cast holds because the
            // property is registered as uint. The name string in the registration must match this
            // property name for XAML bindings to resolve.
            get => (uint)GetValue(ScanCountProperty);
            // XAML and bindings call SetValue directly and skip this setter, so logic added here
            // would not run for them.
            set => SetValue(ScanCountProperty, value);
        }

        /// <summary>
        /// Gets or sets the threat count.
        /// </summary>
        public uint ThreatCount
        {
            // Defaults to 0, like ScanCount.
            get => (uint)GetValue(ThreatCountProperty);
            set => SetValue(ThreatCountProperty, value);
        }

        /// <summary>
        /// No metadata is given, so this defaults to false; IsPartialProtection passes false
        /// explicitly, with the same result.
        /// </summary>
        public bool IsProtectionEnabled
        {
            get => (bool)GetValue(IsProtectionEnabledProperty);
            set => SetValue(IsProtectionEnabledProperty, value);
        }

        public bool IsPartialProtection
        {
            get => (bool)GetValue(IsPartialProtectionProperty);
            set => SetValue(IsPartialProtectionProperty, value);
        }

        /// <summary>
        /// Gets or sets whether the scanned statistics are shown.
        /// </summary>
        public bool ShowScannedStats
        {
            // Defaults to true, so scanned statistics show unless turned off; ShowBlockedStats
            // also defaults to true.
            get => (bool)GetValue(ShowScannedStatsProperty);
            set => SetValue(ShowScannedStatsProperty, value);
        }

        /// <summary>
        /// Gets or sets whether the blocked statistics are shown.
        /// </summary>
        public bool ShowBlockedStats
        {
            get => (bool)GetValue(ShowBlockedStatsProperty);
            set => SetValue(ShowBlockedStatsProperty, value);
        }

        /// <summary>
        /// Gets or sets the icon style.
        /// </summary>
        public Style IconStyle
        {
            // Null until set, since no default is registered.
            get => (Style)GetValue(IconStyleProperty);
            set => SetValue(IconStyleProperty, value);
        }

        /// <summary>
        /// Gets or sets whether incognito mode is used.
        /// </summary>
        public bool IsIncognito
        {
            get => (bool)GetValue(IsIncognitoProperty);
            set => SetValue(IsIncognitoProperty, value);
        }

        /// <summary>
        /// Identifies the <see cref="ScanCount"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ScanCountProperty = DependencyProperty.Register("ScanCount", typeof(uint), typeof(ThreatStatisticTileButton));

        /// <summary>
        /// Identifies the <see cref="ThreatCount"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ThreatCountProperty = DependencyProperty.Register("ThreatCount", typeof(uint), typeof(ThreatStatisticTileButton));

        /// <summary>
        /// Identifies the <see cref="IsProtectionEnabled"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsProtectionEnabledProperty = DependencyProperty.Register("IsProtectionEnabled", typeof(bool), typeof(ThreatStatisticTileButton));

        /// <summary>
        /// Identifies the <see cref="IsPartialProtection"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsPartialProtectionProperty = DependencyProperty.Register("IsPartialProtection", typeof(bool), typeof(ThreatStatisticTileButton), new PropertyMetadata(false));

        /// <summary>
        /// Identifies the <see cref="ShowBlockedStats"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowBlockedStatsProperty = DependencyProperty.Register("ShowBlockedStats", typeof(bool), typeof(ThreatStatisticTileButton), new PropertyMetadata(true));

        /// <summary>
        /// Identifies the <see cref="ShowScannedStats"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowScannedStatsProperty = DependencyProperty.Register("ShowScannedStats", typeof(bool), typeof(ThreatStatisticTileButton), new PropertyMetadata(true));

        /// <summary>
        /// Identifies the <see cref="IsIncognito"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsIncognitoProperty = DependencyProperty.Register("IsIncognito", typeof(bool), typeof(ThreatStatisticTileButton), new PropertyMetadata(false));

        /// <summary>
        /// Identifies the <see cref="IconStyle"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IconStyleProperty = DependencyProperty.Register("IconStyle", typeof(Style), typeof(ThreatStatisticTileButton));

        /// <summary>
        /// Replaces the default button peer so UI Automation sees the tile as one button instead of
        /// its inner elements.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new TileAutomationPeer(this);
        }

        /// <summary>
        /// Automation peer for the tile button. This customizes which accessibility controls are shown for
        /// this custom control.
        /// </summary>
        private sealed class TileAutomationPeer : ButtonAutomationPeer
        {
            public TileAutomationPeer(ThreatStatisticTileButton owner)
                : base(owner)
            {
            }

            /// <summary>
            /// Override this method to not expose the child UI elements to the automation bots.
            /// </summary>
            protected override List<AutomationPeer> GetChildrenCore()
            {
                // An empty list hides the tile's inner text and icons from UI Automation; only
                // this button peer is exposed.
                return new List<AutomationPeer>();
            }
        }
    }
}

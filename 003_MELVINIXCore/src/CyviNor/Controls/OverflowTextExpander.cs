using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using MELVINIX.Core.Common.Utils.AutomationPeer;

namespace CyviNor.Controls
{
    /// <summary>
    /// A text that may be longer than its room; screen readers read it whole under <see cref="ExpanderTextAutomationId"/>.
    /// </summary>
    public class OverflowTextExpander : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(OverflowTextExpander),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty ExpanderTextAutomationIdProperty = DependencyProperty.Register(
            nameof(ExpanderTextAutomationId),
            typeof(string),
            typeof(OverflowTextExpander),
            new PropertyMetadata(null));

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public string ExpanderTextAutomationId
        {
            get => (string)GetValue(ExpanderTextAutomationIdProperty);
            set => SetValue(ExpanderTextAutomationIdProperty, value);
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new OverflowTextExpanderAutomationPeer(this);
        }
    }
}

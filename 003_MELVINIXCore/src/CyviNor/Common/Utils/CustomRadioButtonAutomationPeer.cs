using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace CyviNor.Common.Utils
{
    /// <summary>
    /// The automation peer of a radio button that screen readers announce as another control type (e.g. "Button").
    /// </summary>
    public class CustomRadioButtonAutomationPeer : RadioButtonAutomationPeer
    {
        private readonly string _localizedControlType;

        public CustomRadioButtonAutomationPeer(RadioButton owner, string localizedControlType)
            : base(owner)
        {
            _localizedControlType = localizedControlType;
        }

        protected override string GetClassNameCore()
        {
            return Owner.GetType().Name;
        }

        protected override string GetLocalizedControlTypeCore()
        {
            return string.IsNullOrEmpty(_localizedControlType) ? base.GetLocalizedControlTypeCore() : _localizedControlType;
        }
    }
}

using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace CyviNor.Common.Utils
{
    /// <summary>
    /// The automation peer of the application's user controls: reports the control's class name and, when one is given,
    /// the control type that screen readers announce.
    /// </summary>
    public class CustomUserControlAutomationPeer : UserControlAutomationPeer
    {
        private readonly string _localizedControlType;

        public CustomUserControlAutomationPeer(UserControl owner, string localizedControlType)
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

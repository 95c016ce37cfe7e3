using System.Windows;
using System.Windows.Automation.Peers;

namespace CyviNor.Common.Utils
{
    /// <summary>
    /// The automation peer of the application's windows: reports the window's class name and, when one is given,
    /// the control type that screen readers announce.
    /// </summary>
    public class CustomWindowAutomationPeer : WindowAutomationPeer
    {
        private readonly string _localizedControlType;

        public CustomWindowAutomationPeer(Window owner, string localizedControlType)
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

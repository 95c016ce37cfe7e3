/*
 * Tab control automation peer whose child list appends the externally set Childs peers to the base
 * children and then removes duplicates. If the base list is null, the result stays null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace MELVINIX.Core.Common.Utils.AutomationPeer;

public class TabControlAutomationPeerEx : TabControlAutomationPeer
{
    public TabControlAutomationPeerEx(TabControl owner) : base(owner)
    {
    }

    public List<System.Windows.Automation.Peers.AutomationPeer> Childs { get; set; }

    protected override List<System.Windows.Automation.Peers.AutomationPeer> GetChildrenCore()
    {
        var result = base.GetChildrenCore();

        if (Childs != null && Childs.Count > 0)
        {
            result?.AddRange(Childs);
        }

        return result?.Distinct().ToList();
    }
}

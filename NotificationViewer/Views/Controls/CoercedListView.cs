using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace NotificationViewer.Views.Controls
{
    /// <summary>
    /// Derivation of the standard ListView that supplies its own list view automation peer.
    /// </summary>
    internal class CoercedListView : ListView
    {
        /// <summary>
        /// Returning the plain ListViewAutomationPeer bypasses any peer a view or style would
        /// otherwise supply, so screen readers always see list semantics.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new ListViewAutomationPeer(this);
        }
    }
}

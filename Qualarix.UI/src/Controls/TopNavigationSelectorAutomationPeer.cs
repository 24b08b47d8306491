using System.Windows.Automation.Peers;

namespace Qualarix.UI.Controls
{
    /// <summary>
    /// Exposes the selector to UI Automation as the list it is, under its own class name.
    /// </summary>
    public class TopNavigationSelectorAutomationPeer : ListBoxAutomationPeer
    {
        public TopNavigationSelectorAutomationPeer(TopNavigationSelector owner)
            : base(owner)
        {
        }

        protected override string GetClassNameCore() => nameof(TopNavigationSelector);
    }
}

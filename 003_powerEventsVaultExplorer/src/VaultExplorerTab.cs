using System.Windows.Forms;
using Connectivity.Explorer.Framework;
using powerEvents.Cmdlets.Vault.Explorer;

namespace powerEvents.VaultExplorer
{
    /// <summary>
    /// The event dispatcher raises different type of interactions with the selected entity
    /// within the Vault Explorer. This implementation is used to update the currently selected tab.
    /// </summary>
    public class VaultExplorerTab : ICommandExtensionTabEventDispatcher
    {
        private readonly IVaultTab _vaultTab;

        /// <param name="vaultTab">An implementation of <see cref="IVaultTab"/> which is used to populate childs with locals.</param>
        public VaultExplorerTab(IVaultTab vaultTab)
        {
            _vaultTab = vaultTab;
        }

        /// <summary>
        /// The <see cref="SendSelectionChanged"/> method is raised when selecting a tab in the Vault Explorer.
        /// </summary>
        /// <param name="userControlInstance">Instance of the current loaded tab.</param>
        /// <param name="selectedObject">Instance of the currently selected entity of the tree view</param>
        /// <param name="id">Id of the currently selected tab ex. "tabFolderLinks"</param>
        public void SendSelectionChanged(string id, UserControl userControlInstance, IExplorerObject selectedObject)
        {
            _vaultTab.TabId = id;
            var previousExplorerObject = VaultTab.CurrentlySelectedVaultEntity;

            // Allow static access from other commands
            VaultTab.CurrentlySelectedVaultEntity = selectedObject is ICommandExtensionSelectionIdProvider selectionIdProvider ? new SelectedExplorerObject(selectionIdProvider, selectedObject) : null;

            var currentSelectedObject = VaultTab.CurrentlySelectedVaultEntity;

            // A selection that doesn't provide a selection id clears the static entity and leaves
            // the tab control, its handlers and the tab state untouched.
            if (currentSelectedObject == null)
            {
                return;
            }

            // If the entity which was selected changed.
            var entityChanged = previousExplorerObject == null || !object.Equals(currentSelectedObject.Id, previousExplorerObject.Id);
            // Read before the assignment below, so the comparison sees the control from the last
            // call.
            var previousTabControl = VaultTab.CurrentlySelectedTabControl;

            // Allow static access from other commands
            VaultTab.CurrentlySelectedTabControl = _vaultTab.TabControl = userControlInstance;

            // If the control instance is not the same as it was previously, which means the user has changed tab.
            var tabChanged = previousTabControl != userControlInstance;
            // Same entity on the same tab: nothing to refresh and the handlers are already
            // attached.
            if (!(entityChanged || tabChanged))
                return;

            // raising the display method is needed here because the first time of opening the tab,
            // the Display method is not beeing fired and the values (Property, FilePath) are NULL
            // which then let it fail of retrieving the information we need.
            _vaultTab.RaiseSelectedEntityOrTabChanged();

            // Removing before adding keeps exactly one handler on the control, since this method
            // runs on every entity or tab change and would otherwise stack duplicate
            // subscriptions.
            _vaultTab.TabControl.VisibleChanged -= OnTabVisibilityChanged;
            _vaultTab.TabControl.VisibleChanged += OnTabVisibilityChanged;

            _vaultTab.ParentTabControl.VisibleChanged -= OnParentControlVisibilityChanged;
            _vaultTab.ParentTabControl.VisibleChanged += OnParentControlVisibilityChanged;
        }

        private void OnParentControlVisibilityChanged(object control, System.EventArgs e)
        {
            // Hiding the surrounding panel forgets the tab control and re-enables display, so the
            // next visible tab is refreshed again.
            if (!VaultTab.IsVisible(control as Control))
            {
                VaultTab.CurrentlySelectedTabControl = null;
                VaultTab.AllowedToBeDisplayed = true;
            }
        }

        public void OnTabVisibilityChanged(object userControl, System.EventArgs args)
        {
            if (VaultTab.IsVisible(userControl as Control) && VaultTab.CanFocus(userControl as UserControl))
            {
                // While display is disallowed, a tab becoming visible neither takes the static
                // control slot nor refreshes.
                if (VaultTab.AllowedToBeDisplayed == false)
                    return;

                VaultTab.CurrentlySelectedTabControl = userControl as UserControl;
                _vaultTab.RaiseSelectedEntityOrTabChanged();
            }
            else // The tab isn't displayed cause it's not possible to focus on it atm 
            {
                // Same reset as for the parent panel; it also runs when the tab is visible but
                // can't take focus.
                VaultTab.CurrentlySelectedTabControl = null;
                VaultTab.AllowedToBeDisplayed = true;
            }
        }
    }
}

using System;
using System.Windows.Forms;
using Connectivity.Explorer.Framework;

namespace powerEvents.Cmdlets.Vault.Explorer
{
    /// <summary>
    /// A tab in the Vault Explorer whose content is refreshed for the selected entity.
    /// </summary>
    public interface IVaultTab
    {
        /// <summary>Id of the tab ex. "tabFolderLinks".</summary>
        string TabId { get; set; }

        UserControl TabControl { get; set; }

        /// <summary>The control that holds <see cref="TabControl"/>.</summary>
        Control ParentTabControl { get; }

        /// <summary>Tells the tab's content that the selected entity or the tab changed.</summary>
        void RaiseSelectedEntityOrTabChanged();
    }

    public class VaultTab : IVaultTab
    {
        /// <summary>The entity selected in the Vault Explorer, shared with other commands.</summary>
        public static SelectedExplorerObject CurrentlySelectedVaultEntity { get; set; }

        /// <summary>The tab control of the last selection, shared with other commands.</summary>
        public static UserControl CurrentlySelectedTabControl { get; set; }

        public static bool AllowedToBeDisplayed { get; set; } = true;

        public static bool IsVisible(Control control)
        {
            return control != null && control.Visible;
        }

        public static bool CanFocus(UserControl userControl)
        {
            return userControl != null && userControl.CanFocus;
        }

        public string TabId { get; set; }

        public UserControl TabControl { get; set; }

        public Control ParentTabControl => TabControl?.Parent;

        /// <summary>The tab's content subscribes to this to show the selected entity.</summary>
        public event EventHandler SelectedEntityOrTabChanged;

        public void RaiseSelectedEntityOrTabChanged()
        {
            SelectedEntityOrTabChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// An entity selected in the Vault Explorer, with its selection id.
    /// </summary>
    public class SelectedExplorerObject
    {
        public SelectedExplorerObject(ICommandExtensionSelectionIdProvider selectionIdProvider, IExplorerObject explorerObject)
        {
            Id = selectionIdProvider.SelectionId;
            ExplorerObject = explorerObject;
        }

        public long Id { get; }

        public IExplorerObject ExplorerObject { get; }
    }
}

/*
 * Tests when VaultExplorerTab raises the tab's refresh event. Two user controls share one panel on
 * a shown form, and _refreshes counts the raises. The shared statics are reset in the constructor
 * because other test instances have set them.
 */
using System;
using System.Windows.Forms;
using Connectivity.Explorer.Framework;
using powerEvents.Cmdlets.Vault.Explorer;
using powerEvents.VaultExplorer;
using Xunit;

namespace Tests
{
    public class VaultExplorerTabTests : IDisposable
    {
        private class Entity : IExplorerObject, ICommandExtensionSelectionIdProvider
        {
            public long SelectionId { get; set; }
        }

        private class EntityWithoutSelectionId : IExplorerObject
        {
        }

        private readonly Form _form = new Form();
        private readonly Panel _panel = new Panel();
        private readonly UserControl _tab = new UserControl();
        private readonly UserControl _otherTab = new UserControl();
        private readonly VaultTab _vaultTab = new VaultTab();
        private readonly VaultExplorerTab _dispatcher;
        private int _refreshes;

        public VaultExplorerTabTests()
        {
            _panel.Controls.Add(_tab);
            _panel.Controls.Add(_otherTab);
            _form.Controls.Add(_panel);
            // Shows the form so the tab controls are visible before any selection is sent.
            _form.Show();
            VaultTab.CurrentlySelectedVaultEntity = null;
            VaultTab.CurrentlySelectedTabControl = null;
            // Subscribes before the dispatcher is created, so every raise is counted.
            _vaultTab.SelectedEntityOrTabChanged += (sender, e) => _refreshes++;
            _dispatcher = new VaultExplorerTab(_vaultTab);
        }

        public void Dispose()
        {
            _form.Dispose();
        }

        [Fact]
        public void RefreshesTheTabWhenTheEntityOrTheTabControlChanges()
        {
            _dispatcher.SendSelectionChanged("tabEntity", _tab, new Entity { SelectionId = 1 });
            Assert.Equal(1, _refreshes);

            // The same id on the same control counts as unchanged, even though the Entity object
            // is new.
            _dispatcher.SendSelectionChanged("tabEntity", _tab, new Entity { SelectionId = 1 });
            Assert.Equal(1, _refreshes);

            _dispatcher.SendSelectionChanged("tabEntity", _tab, new Entity { SelectionId = 2 });
            Assert.Equal(2, _refreshes);

            // The id stays 2 but the control changes, which alone triggers a refresh and updates
            // TabId.
            _dispatcher.SendSelectionChanged("tabOther", _otherTab, new Entity { SelectionId = 2 });
            Assert.Equal(3, _refreshes);
            Assert.Equal("tabOther", _vaultTab.TabId);
            Assert.Equal(2, VaultTab.CurrentlySelectedVaultEntity.Id);
            Assert.Same(_otherTab, VaultTab.CurrentlySelectedTabControl);
        }

        [Fact]
        public void ASelectionWithoutSelectionIdOnlyClearsTheEntity()
        {
            _dispatcher.SendSelectionChanged("tabEntity", _tab, new Entity { SelectionId = 1 });
            // An object with no selection id clears the entity, keeps the tab control and adds no
            // refresh.
            _dispatcher.SendSelectionChanged("tabEntity", _tab, new EntityWithoutSelectionId());

            Assert.Null(VaultTab.CurrentlySelectedVaultEntity);
            Assert.Same(_tab, VaultTab.CurrentlySelectedTabControl);
            Assert.Equal(1, _refreshes);
        }

        [Fact]
        public void HidingTheParentForgetsTheTabControlAndTheTabShownAgainIsRefreshed()
        {
            _dispatcher.SendSelectionChanged("tabEntity", _tab, new Entity { SelectionId = 1 });

            // Hiding the parent panel makes the dispatcher forget the tab control.
            _panel.Hide();
            Assert.Null(VaultTab.CurrentlySelectedTabControl);

            // Showing it again restores the control and refreshes the tab, giving the second
            // count.
            _panel.Show();
            Assert.Equal(2, _refreshes);
            Assert.Same(_tab, VaultTab.CurrentlySelectedTabControl);
        }
    }
}

// Stand-in for Connectivity.Explorer.Framework, Vault Explorer's own framework, which is not to be
// had here. Only the members that the tab event dispatcher uses.
using System.Windows.Forms;

namespace Connectivity.Explorer.Framework
{
    /// <summary>
    /// An entity shown in Vault Explorer.
    /// </summary>
    public interface IExplorerObject
    {
    }

    /// <summary>
    /// An explorer object that can be selected by id.
    /// </summary>
    public interface ICommandExtensionSelectionIdProvider
    {
        long SelectionId { get; }
    }

    /// <summary>
    /// Told by Vault Explorer when the selection or the tab changes.
    /// </summary>
    public interface ICommandExtensionTabEventDispatcher
    {
        void SendSelectionChanged(string id, UserControl userControlInstance, IExplorerObject selectedObject);
    }
}

// The hosts' part, and no more: Windows Installer's, the Vault client's and Vault Explorer's.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Connectivity.WebServices;
using Connectivity.Explorer.Framework;
using powerEvents.Cmdlets.Vault.Explorer;
using powerEvents.VaultExplorer;
using Setup.CustomActions;
using weltaZo.VaultServices;
using WixToolset.Dtf.WindowsInstaller;

namespace Example
{
    /// <summary>
    /// Lets one console program play each host in turn. The first argument picks a role, and Main's
    /// return value is the exit code: 0 for success, 1 when the role fails, 2 for a usage error.
    /// [STAThread] is needed because the tab role runs a Windows Forms message loop.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// An entity as Vault Explorer lists it.
        /// </summary>
        private class ExplorerObject : IExplorerObject, ICommandExtensionSelectionIdProvider
        {
            /// <summary>
            /// ShowTab's dispatcher reads this id through ICommandExtensionSelectionIdProvider.
            /// </summary>
            public long SelectionId { get; set; }

            /// <summary>
            /// The ListBox shows each item by its ToString, so this text is what appears in the
            /// list.
            /// </summary>
            public override string ToString() => "Entity " + SelectionId;
        }

        /// <summary>
        /// Implements only IExplorerObject, so the dispatcher sees a selection that has no
        /// selection id.
        /// </summary>
        private class ExplorerObjectWithoutSelectionId : IExplorerObject
        {
            public override string ToString() => "Entity without selection id";
        }

        [STAThread]
        public static int Main(string[] args)
        {
            // With no arguments the switch value is null, which reaches the default case and
            // prints the usage.
            switch (args.Length > 0 ? args[0] : null)
            {
                // The when guards require exact argument counts. A "migrate" with only one folder
                // falls through to the usage line.
                case "migrate" when args.Length == 3:
                    return Migrate(args[1], args[2]);
                case "load" when args.Length == 1:
                    // The Vault client's part: it creates the extension and tells it that it is loaded.
                    IWebServiceExtension extension = new VaultExtensionProxy();
                    extension.OnLoad();
                    return 0;
                // Has no count guard. With no names, Resolve still reports the version and install
                // directory and loads nothing.
                case "resolve":
                    return Resolve(args.Skip(1).ToArray());
                case "tab" when args.Length > 1:
                    // Every argument after "tab" must parse as a long. Otherwise long.Parse throws
                    // before any window is built.
                    ShowTab(args.Skip(1).Select(long.Parse).ToArray());
                    return 0;
                default:
                    Console.Error.WriteLine("Usage: Example.exe migrate <old scripts folder> <Client Customizations folder> | load | resolve <assembly name>... | tab <id>...");
                    return 2;
            }
        }

        /// <summary>
        /// Windows Installer's part: runs the custom action in a session that names both folders.
        /// </summary>
        private static int Migrate(string oldScriptsFolder, string clientCustomizationsFolder)
        {
            // Fills the two properties the action reads, as Windows Installer would have set them
            // in its property table.
            var session = new Session();
            session["CURRENT_POWEREVENTS_INSTALLDIR"] = oldScriptsFolder;
            session["CLIENT_CUSTOMIZATIONS"] = clientCustomizationsFolder;

            var result = CustomAction.MigrateScriptsAndModules(session);

            Console.WriteLine(result);
            // Prints each property even when it was never set. The Session indexer returns an
            // empty string for those, so the line ends in "=". The migration tests expect only the
            // properties whose script was found to be set.
            foreach (var property in new[] { "CURRENT_RESTRICTDISTURBINGSUBMITTEDJOBS_INSTALLDIR", "CURRENT_VALIDATEPROPERTIES_INSTALLDIR", "CURRENT_SUBMITJOBSONLIFECYCLETRANSITION_INSTALLDIR", "CURRENT_SUBMITJOBSONVAULTMENUITEMCLICK_INSTALLDIR" })
            {
                Console.WriteLine(property + "=" + session[property]);
            }

            // Any result other than Success maps to exit code 1.
            return result == ActionResult.Success ? 0 : 1;
        }

        /// <summary>
        /// An extension's part outside Vault Client: finds the install and loads the named
        /// assemblies from there.
        /// </summary>
        private static int Resolve(string[] assemblyNames)
        {
            var resolver = new VaultClientResolver();
            Console.WriteLine("Version: " + resolver.Version);
            Console.WriteLine("IsCompatibleWithCurrentDotNetRuntime: " + resolver.IsCompatibleWithCurrentDotNetRuntime());
            try
            {
                // The test shows that InstallDirectory throws when no registered install is found.
                // The exception's message is printed here instead of a stack trace.
                Console.WriteLine("InstallDirectory: " + resolver.InstallDirectory);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }

            // All redirections are registered before the Assembly.Load calls below, so those loads
            // can be served from the install directory.
            resolver.RedirectSdkAssemblyLoadsToInstallDirectory();
            foreach (var assemblyName in assemblyNames)
            {
                // The names come in without an extension, but the redirect takes a file name. For
                // example, "Foo" is registered as "Foo.dll".
                resolver.RedirectAssemblyLoadToInstallDirectory(assemblyName + ".dll");
            }
            resolver.EnsureNativeAssembliesSearchedInInstallDirectory();

            foreach (var assemblyName in assemblyNames)
            {
                Console.WriteLine(assemblyName + " loaded from " + Assembly.Load(assemblyName).Location);
            }
            // The resolver test shows the install directory is put first on PATH, so the first
            // entry shows whether that step took effect.
            Console.WriteLine("PATH starts with " + Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator)[0]);
            return 0;
        }

        /// <summary>
        /// Vault Explorer's part: a list of entities and, beside it, the tab, which shows the
        /// selected entity. The given ids are selected in turn, then the window stays open.
        /// </summary>
        private static void ShowTab(long[] ids)
        {
            var list = new ListBox { Dock = DockStyle.Left, Width = 200 };
            list.Items.AddRange(ids.Select(id => (object) new ExplorerObject { SelectionId = id }).ToArray());
            // Added last, after all the given ids, so it can be picked by hand. The dispatcher
            // tests expect this selection to clear CurrentlySelectedVaultEntity without refreshing
            // the tab.
            list.Items.Add(new ExplorerObjectWithoutSelectionId());
            var label = new Label { Dock = DockStyle.Fill };
            // This UserControl is the one passed to the dispatcher. It sits inside the panel, so
            // the panel is its ParentTabControl, and the tests show that hiding that parent makes
            // the dispatcher forget the tab control.
            var tabControl = new UserControl { Dock = DockStyle.Fill };
            tabControl.Controls.Add(label);
            var panel = new Panel { Dock = DockStyle.Fill };
            panel.Controls.Add(tabControl);
            var form = new Form { Text = "Vault Explorer", Width = 500, Height = 300 };
            form.Controls.Add(panel);
            form.Controls.Add(list);

            var vaultTab = new VaultTab();
            // The dispatcher receives Vault Explorer's selection notices and decides when to raise
            // vaultTab's event.
            var dispatcher = new VaultExplorerTab(vaultTab);
            // The tab's content
            vaultTab.SelectedEntityOrTabChanged += (sender, e) =>
            {
                // Reads the shared static, not the list. The ?. leaves the id blank while no
                // entity is selected.
                label.Text = "Selected entity: " + VaultTab.CurrentlySelectedVaultEntity?.Id;
                Console.WriteLine("Tab " + vaultTab.TabId + " refreshed: " + label.Text);
            };
            // Every list item implements IExplorerObject, so the cast holds for either item class.
            list.SelectedIndexChanged += (sender, e) => dispatcher.SendSelectionChanged("tabEntity", tabControl, (IExplorerObject) list.SelectedItem);
            // The ids are selected only after the form is shown, so the tab control is already
            // visible when the dispatcher is told, just as the tests show their form before
            // sending.
            form.Shown += (sender, e) =>
            {
                for (var index = 0; index < ids.Length; index++)
                {
                    // Each assignment raises SelectedIndexChanged. With "tab 5 5", both items
                    // carry id 5 on the same tab, so the second selection causes no refresh.
                    list.SelectedIndex = index;
                }
            };

            // Blocks until the window is closed, which is why ShowTab returns only then.
            Application.Run(form);
        }
    }
}

// The hosts' part, and no more: Windows Installer's, the Vault client's and Vault Explorer's.
using System;
using Autodesk.Connectivity.WebServices;
using Setup.CustomActions;
using WixToolset.Dtf.WindowsInstaller;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : null)
            {
                case "migrate" when args.Length == 3:
                    return Migrate(args[1], args[2]);
                case "load" when args.Length == 1:
                    // The Vault client's part: it creates the extension and tells it that it is loaded.
                    IWebServiceExtension extension = new VaultExtensionProxy();
                    extension.OnLoad();
                    return 0;
                default:
                    Console.Error.WriteLine("Usage: Example.exe migrate <old scripts folder> <Client Customizations folder> | load");
                    return 2;
            }
        }

        /// <summary>
        /// Windows Installer's part: runs the custom action in a session that names both folders.
        /// </summary>
        private static int Migrate(string oldScriptsFolder, string clientCustomizationsFolder)
        {
            var session = new Session();
            session["CURRENT_POWEREVENTS_INSTALLDIR"] = oldScriptsFolder;
            session["CLIENT_CUSTOMIZATIONS"] = clientCustomizationsFolder;

            var result = CustomAction.MigrateScriptsAndModules(session);

            Console.WriteLine(result);
            foreach (var property in new[] { "CURRENT_RESTRICTDISTURBINGSUBMITTEDJOBS_INSTALLDIR", "CURRENT_VALIDATEPROPERTIES_INSTALLDIR", "CURRENT_SUBMITJOBSONLIFECYCLETRANSITION_INSTALLDIR", "CURRENT_SUBMITJOBSONVAULTMENUITEMCLICK_INSTALLDIR" })
            {
                Console.WriteLine(property + "=" + session[property]);
            }

            return result == ActionResult.Success ? 0 : 1;
        }
    }
}

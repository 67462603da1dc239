// The hosts' part, and no more: Windows Installer's, the Vault client's and Vault Explorer's.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Connectivity.WebServices;
using Setup.CustomActions;
using weltaZo.VaultServices;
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
                case "resolve":
                    return Resolve(args.Skip(1).ToArray());
                default:
                    Console.Error.WriteLine("Usage: Example.exe migrate <old scripts folder> <Client Customizations folder> | load | resolve <assembly name>...");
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
                Console.WriteLine("InstallDirectory: " + resolver.InstallDirectory);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }

            resolver.RedirectSdkAssemblyLoadsToInstallDirectory();
            foreach (var assemblyName in assemblyNames)
            {
                resolver.RedirectAssemblyLoadToInstallDirectory(assemblyName + ".dll");
            }
            resolver.EnsureNativeAssembliesSearchedInInstallDirectory();

            foreach (var assemblyName in assemblyNames)
            {
                Console.WriteLine(assemblyName + " loaded from " + Assembly.Load(assemblyName).Location);
            }
            Console.WriteLine("PATH starts with " + Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator)[0]);
            return 0;
        }
    }
}

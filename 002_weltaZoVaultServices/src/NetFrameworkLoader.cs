using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Connectivity.WebServices;
using weltaZo.VaultServices;

public class VaultExtensionProxy : IWebServiceExtension
{
    private readonly object _actualVaultExtension;
    /// <summary>
    /// True only while the actual extension is being created or one of its methods runs; the 29.0
    /// to 31.0 resolver checks it to act only on loads caused by the actual extension.
    /// </summary>
    private bool _isActualVaultExtensionCurrentlyInvoked;

    public VaultExtensionProxy()
    {
        //Resolve path for actual vault extension and its loader

        var proxyAssembly = Assembly.GetExecutingAssembly();
        var actualVaultExtensionAssemblyName = proxyAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
        var loaderAssemblyDirectory = Path.GetDirectoryName(proxyAssembly.Location);

        // The actual extension and its helper libraries sit in a "NetFramework" subfolder next to
        // this proxy.
        var netFrameworkLoaderAssembliesDirectory = loaderAssemblyDirectory + @"\NetFramework";

        //Load loader assemblies (Attention: All assemblies have to be loaded before creating the actual vault extension instance, since it can reference loader assemblies)

        foreach (var assemblyFilePath in Directory.GetFiles(netFrameworkLoaderAssembliesDirectory, "*.dll"))
        {
            try
            {
                // A file that is not a loadable managed assembly is skipped so the other helper
                // libraries still load.
                Assembly.LoadFrom(assemblyFilePath);
            }
            catch
            {
                continue;
            }
        }

        //Load actual vault extension assembly

        var actualVaultExtensionAssemblyFilePath = netFrameworkLoaderAssembliesDirectory + @"\" + actualVaultExtensionAssemblyName + ".dll";
        // The actual extension assembly sits in the same subfolder and has the proxy's product
        // name; a missing file or product name makes this throw.
        var actualVaultExtensionAssembly = Assembly.LoadFrom(actualVaultExtensionAssemblyFilePath);

        // Fallback resolver for the Vault SDK assemblies. Registered before the actual extension instance is created,
        // so that loads of Vault SDK 29.0.0.0 assemblies by the actual extension are redirected to version 31.0.0.0.

        ResolveEventHandler vaultSdkAssemblyResolveFallback =
                (sender, args) =>
                {
                    if (args.Name.EndsWith("Version=29.0.0.0, Culture=neutral, " + VaultClientResolver.AdskPublicKeyTokenNameFragment) &&
                        _isActualVaultExtensionCurrentlyInvoked)
                    {
                        var vaultAssemblyInCurrentVersionName = args.Name.Replace("Version=29.0.0.0,", "Version=31.0.0.0,");
                        return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().FullName == vaultAssemblyInCurrentVersionName) ??
                               Assembly.Load(vaultAssemblyInCurrentVersionName);
                    }

                    return null;
                };

        // Registered before CreateActualExtensionInstance so the mapping already applies while its
        // types are being loaded.
        AppDomain.CurrentDomain.AssemblyResolve += vaultSdkAssemblyResolveFallback;

        // Create actual vault extension instance.

        _actualVaultExtension = CreateActualExtensionInstance(actualVaultExtensionAssembly);
    }

    private object CreateActualExtensionInstance(Assembly actualVaultExtensionAssembly)
    {
        // Set before the first reflective touch of the actual assembly, because type loading
        // during creation can already raise the resolve event.
        _isActualVaultExtensionCurrentlyInvoked = true;

        try
        {
            // Find concrete type of vault extension

            var vaultExtensionType = GetType().GetInterfaces()[0];

            if (vaultExtensionType.Name == "IWebServiceExtension")
            {
                // IWebServiceExtension might by implemented directly by an actual vault extension or by a base class from an assembly.
                // In all cases we have to load the required Vault Client assemblies.

                TryLoadMissingVaultSdkReferencesIfRunningOutsideVaultClientOrInventor(actualVaultExtensionAssembly);
            }

            // If no exported class matches, FirstOrDefault yields null and CreateInstance throws.
            var vaultExtension = Activator.CreateInstance(
                actualVaultExtensionAssembly.GetExportedTypes()
                    .Where(t => t.IsClass)
                    .FirstOrDefault(t =>
                        vaultExtensionType.Name == "IExplorerExtension"
                            ? t.BaseType.FullName == "weltaZo.VaultServices.ExplorerExtensionBase"
                            : vaultExtensionType.IsAssignableFrom(t)));

            return vaultExtension;
        }
        finally
        {
            // Reset even when creation throws, so later unrelated loads are not remapped.
            _isActualVaultExtensionCurrentlyInvoked = false;
        }
    }

    private T InvokeActualExtensionMethod<T>(string method, params object[] arguments)
    {
        _isActualVaultExtensionCurrentlyInvoked = true;

        try
        {
            // GetMethod finds only public methods by name; a missing or overloaded name throws
            // here.
            return (T) _actualVaultExtension.GetType().GetMethod(method).Invoke(_actualVaultExtension, arguments);
        }
        catch (TargetInvocationException tie)
        {
            // Rethrows the extension's own exception in place of the reflection wrapper; the
            // original stack trace is not preserved.
            throw tie.InnerException;
        }
        finally
        {
            _isActualVaultExtensionCurrentlyInvoked = false;
        }
    }
    private static void TryLoadMissingVaultSdkReferencesIfRunningOutsideVaultClientOrInventor(Assembly actualVaultExtensionAssembly)
    {
        var vaultClientResolver = new VaultClientResolver();

        // Only Autodesk-signed references whose simple name is not yet loaded in the domain are
        // considered; dynamic assemblies are skipped because they have no file to match.
        foreach (var referencedVaultSdkAssemblyName in actualVaultExtensionAssembly.GetReferencedAssemblies()
                     .Where(r => r.FullName.EndsWith(VaultClientResolver.AdskPublicKeyTokenNameFragment) &&
                                 AppDomain.CurrentDomain.GetAssemblies().All(a => a.IsDynamic || a.GetName().Name != r.Name)))
        {
            // The install folder is tried only if the runtime can host that Vault version;
            // otherwise the error line below is written.
            if (vaultClientResolver.IsCompatibleWithCurrentDotNetRuntime())
            {
                try
                {
                    Assembly.LoadFrom(Path.Combine(vaultClientResolver.InstallDirectory, referencedVaultSdkAssemblyName.Name + ".dll"));
                    // The error line is skipped only when the load succeeded.
                    continue;
                }
                catch (Exception)
                {
                }
            }
            Console.WriteLine("Error: Could not load " + referencedVaultSdkAssemblyName.Name + ".dll referenced by " + actualVaultExtensionAssembly.GetName().Name + ".dll. A compatible target-framework version of the assembly must be loaded, in order to use the extension outside of Vault Client or Inventor.");
        }
    }

    public void OnLoad()
    {
        InvokeActualExtensionMethod<object>(nameof(OnLoad));
    }
}

namespace weltaZo.VaultServices
{
    public interface IVaultClientResolver
    {
        int Version { get; }
        string InstallDirectory { get; }

        /// <summary>
        /// Redirects the Vault SDK assembly loads to installation directory of the (matching) Vault Client version for the vault extension.
        /// </summary>
        void RedirectSdkAssemblyLoadsToInstallDirectory();

        /// <summary>
        /// Redirects assembly load to installation directory of the (matching) Vault Client version for the vault extension.
        /// </summary>
        /// <param name="assemblyFileName">Assembly file name to redirect load to installation directory of Vault Client.</param>
        void RedirectAssemblyLoadToInstallDirectory(string assemblyFileName);

        /// <summary>
        /// Ensures native assemblies are also searched in the Vault Client installation directory, by adding it to the PATH environment variable.
        /// </summary>
        void EnsureNativeAssembliesSearchedInInstallDirectory();
    }

    public class VaultClientResolver : IVaultClientResolver
    {
        public const string AdskPublicKeyTokenNameFragment = "PublicKeyToken=215b0879a7566597";

        public int Version => 2026;

        /// <summary>
        /// Maps the client year to its SDK major version, for example 2026 to "31.0"; years not
        /// listed give null, so the registry keys below are not found.
        /// </summary>
        private string SdkVersion => Version switch
        {
            2024 => "29.0",
            2025 => "30.0",
            2026 => "31.0",
            2027 => "32.0",
            _ => null
        };

        public string InstallDirectory => Path.GetDirectoryName(ExecutableLocation);

        private readonly HashSet<string> AdskAssembliesToLoadFromClientInstallDirectory = new HashSet<string>();

        private static string _exeLocation;

        internal string ExecutableLocation
        {
            get
            {
                // The executable path is looked up once and cached in a static field shared by all
                // instances; a failed lookup is not cached and throws again on the next access.
                if (_exeLocation is null)
                {
                    // Professional is looked up before Basic.
                    var exe = GetProductFromRegistry("Autodesk Vault Professional " + SdkVersion) ?? GetProductFromRegistry("Autodesk Vault Basic " + SdkVersion);

                    if (exe is null || !File.Exists(exe))
                    {
                        throw new Exception("Vault Client not installed!");
                    }

                    _exeLocation = exe;
                }

                return _exeLocation;
            }
        }

        private static string GetProductFromRegistry(string productRegistryKey)
        {
            // The native registry view is read first, then the 32-bit Wow6432Node view; a missing
            // key or value yields null.
            return
                (string) Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Autodesk\\PLM\\" + productRegistryKey, "Executable", null) ??
                (string) Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Autodesk\\PLM\\" + productRegistryKey,
                    "Executable", null);
        }

        public bool IsCompatibleWithCurrentDotNetRuntime()
        {
            // AssemblyLoadContext is present only on .NET (Core), so its absence marks .NET
            // Framework.
            bool isDotNetFramework = Type.GetType("System.Runtime.Loader.AssemblyLoadContext, System.Runtime.Loader") == null;

            if (Version <= 2025)
            {
                // Only .Net framework can run Vault Client 2024 and 2025

                return isDotNetFramework;
            }

            //Else: Vault Client 2026+ requires .Net (Core)

            return !isDotNetFramework;
        }

        public void RedirectSdkAssemblyLoadsToInstallDirectory()
        {
            RedirectAssemblyLoadToInstallDirectory("Autodesk.Connectivity.Explorer.Extensibility.dll");
            RedirectAssemblyLoadToInstallDirectory("Autodesk.Connectivity.Explorer.ExtensibilityTools.dll");
            RedirectAssemblyLoadToInstallDirectory("Autodesk.Connectivity.Extensibility.Framework.dll");
            RedirectAssemblyLoadToInstallDirectory("Autodesk.Connectivity.WebServices.dll");
            RedirectAssemblyLoadToInstallDirectory("Autodesk.DataManagement.Client.Framework.dll");
            RedirectAssemblyLoadToInstallDirectory("Autodesk.DataManagement.Client.Framework.Forms.dll");
            RedirectAssemblyLoadToInstallDirectory("Autodesk.DataManagement.Client.Framework.Vault.dll");
            RedirectAssemblyLoadToInstallDirectory("Autodesk.DataManagement.Client.Framework.Vault.Forms.dll");
        }

        public void RedirectAssemblyLoadToInstallDirectory(string assembly)
        {
            AdskAssembliesToLoadFromClientInstallDirectory.Add(assembly);
            // Removing before adding keeps exactly one subscription no matter how often this is
            // called.
            AppDomain.CurrentDomain.AssemblyResolve -= OnAdskAssemblyResolveLoadFromVaultClientDirectory;
            AppDomain.CurrentDomain.AssemblyResolve += OnAdskAssemblyResolveLoadFromVaultClientDirectory;
        }

        private Assembly OnAdskAssemblyResolveLoadFromVaultClientDirectory(object sender, ResolveEventArgs args)
        {
            string assemblyName = new AssemblyName(args.Name).Name;
            // Matching is case-sensitive on the simple name without ".dll".
            var assemblyTryLoadPath = AdskAssembliesToLoadFromClientInstallDirectory.FirstOrDefault(a => Path.GetFileNameWithoutExtension(a).Equals(assemblyName));

            if (assemblyTryLoadPath == null)
            {
                return null; // this allows to still handle resolving the assembly in other handlers or default.
            }

            try
            {
                return Assembly.LoadFrom(Path.Combine(InstallDirectory, assemblyTryLoadPath));
            }
            catch (Exception)
            {
                // A failed load returns null so that other handlers or the default probing still
                // get a chance.
                return null;
            }
        }

        public void EnsureNativeAssembliesSearchedInInstallDirectory()
        {
            // For native assemblies, that are loaded explicitely use LoadLibrary - which doesn't automatically
            // search the running executable's directory.

            var pathVariableValues = Environment.GetEnvironmentVariable("PATH");

            // Compared without regard to case so the folder is not prepended a second time;
            // prepending makes it searched first.
            if (!pathVariableValues.Split(Path.PathSeparator).Contains(InstallDirectory, StringComparer.InvariantCultureIgnoreCase))
            {
                Environment.SetEnvironmentVariable("PATH", InstallDirectory + Path.PathSeparator + pathVariableValues);
            }
        }
    }
}

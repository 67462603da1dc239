/*
 * Tests that VaultClientResolver locates the client through a registry entry, loads an assembly
 * from the install folder, and puts that folder on PATH. The test writes under HKEY_LOCAL_MACHINE,
 * which needs administrator rights, and Dispose undoes the registry, PATH and folder changes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.Win32;
using weltaZo.VaultServices;
using Xunit;

namespace Tests
{
    public class VaultClientResolverTests : IDisposable
    {
        private readonly string _installDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _path = Environment.GetEnvironmentVariable("PATH");

        public void Dispose()
        {
            // The false argument keeps this from throwing if the key is already gone.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Autodesk", false);
            Environment.SetEnvironmentVariable("PATH", _path);
            Directory.Delete(_installDirectory, true);
        }

        [Fact]
        public void FindsTheRegisteredInstallAndServesLoadsAndNativeSearchesFromIt()
        {
            Directory.CreateDirectory(_installDirectory);
            var resolver = new VaultClientResolver();

            // Before registration the property throws. The same resolver then succeeds at the
            // later assertion, so a failed lookup is not kept.
            Assert.Equal("Vault Client not installed!", Assert.Throws<Exception>(() => resolver.InstallDirectory).Message);

            var executable = Path.Combine(_installDirectory, "Client.exe");
            File.WriteAllText(executable, "");
            // Registers a client executable inside the temp folder. InstallDirectory is then
            // expected to be that file's folder.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Autodesk\PLM\Autodesk Vault Professional 31.0", "Executable", executable);
            // An assembly that lies only in the install folder
            var name = new AssemblyName("VaultClientProbe");
            // AssemblyBuilderAccess.Save writes a real DLL to disk, so the assembly exists only in
            // the install folder.
            var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, _installDirectory);
            builder.DefineDynamicModule(name.Name, name.Name + ".dll");
            builder.Save(name.Name + ".dll");

            Assert.Equal(_installDirectory, resolver.InstallDirectory);

            resolver.RedirectAssemblyLoadToInstallDirectory(name.Name + ".dll");
            Assert.Equal(Path.Combine(_installDirectory, name.Name + ".dll"), Assembly.Load(name.Name).Location);

            resolver.EnsureNativeAssembliesSearchedInInstallDirectory();
            // Called twice so the single-entry check below can show that the second call adds no
            // duplicate.
            resolver.EnsureNativeAssembliesSearchedInInstallDirectory();
            var path = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator);
            Assert.Equal(_installDirectory, path[0]);
            Assert.Single(path, _installDirectory);
        }
    }
}

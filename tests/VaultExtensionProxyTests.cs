/*
 * Checks that the proxy's OnLoad reaches the real extension in the NetFramework folder beside it,
 * even when that folder holds a file that is not an assembly.
 */
using System;
using System.IO;
using Autodesk.Connectivity.WebServices;
using Xunit;

namespace Tests
{
    public class VaultExtensionProxyTests
    {
        [Fact]
        public void OnLoadReachesTheActualExtensionPastAFileThatIsNoAssembly()
        {
            var junk = Path.Combine(Path.GetDirectoryName(typeof(VaultExtensionProxy).Assembly.Location), "NetFramework", "Junk.dll");
            // The file's text content makes it unloadable as an assembly.
            File.WriteAllText(junk, "no assembly");
            var output = Console.Out;
            var written = new StringWriter();
            // Standard output is captured because the real extension reports loading only through
            // Console.WriteLine.
            Console.SetOut(written);
            try
            {
                IWebServiceExtension extension = new VaultExtensionProxy();
                extension.OnLoad();
            }
            finally
            {
                Console.SetOut(output);
                // Restores output and removes the file even if OnLoad throws.
                File.Delete(junk);
            }

            // The output must be exactly one line, so the junk file must produce no output.
            Assert.Equal("SampleVaultExtension loaded" + Environment.NewLine, written.ToString());
        }
    }
}

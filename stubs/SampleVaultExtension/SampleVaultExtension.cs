// Stand-in for the actual extension that the proxy in 002 loads from its NetFramework folder.
using System;
using Autodesk.Connectivity.WebServices;

namespace SampleVaultExtension
{
    public class SampleVaultExtension : IWebServiceExtension
    {
        public void OnLoad()
        {
            Console.WriteLine("SampleVaultExtension loaded");
        }
    }
}

// Stand-in for Autodesk.Connectivity.WebServices of the Vault SDK, which is not to be had here.
// Only the member that the proxy extension calls.
namespace Autodesk.Connectivity.WebServices
{
    /// <summary>
    /// An extension that the Vault client creates and tells when it is loaded.
    /// </summary>
    public interface IWebServiceExtension
    {
        void OnLoad();
    }
}

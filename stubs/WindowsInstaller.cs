// Stand-in for WixToolset.Dtf.WindowsInstaller, through which Windows Installer calls a custom
// action; neither the library nor Windows Installer is to be had here. Only the members that
// the custom action calls.
using System;
using System.Collections.Generic;

namespace WixToolset.Dtf.WindowsInstaller
{
    /// <summary>
    /// Marks a method that the installer may call as a custom action.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public enum ActionResult
    {
        Success,
        Failure
    }

    /// <summary>
    /// The installer session: its property table and its log.
    /// </summary>
    public class Session
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        /// <summary>
        /// A property that was never set reads as an empty string, as in Windows Installer.
        /// </summary>
        public string this[string property]
        {
            get => _properties.TryGetValue(property, out var value) ? value : string.Empty;
            set => _properties[property] = value;
        }

        /// <summary>
        /// Writes the formatted line to standard output, where the installer would write its log.
        /// </summary>
        public void Log(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }
    }
}

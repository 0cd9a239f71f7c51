// Stands in for Windows Installer, which exists only on Windows: a session holds the installer's
// properties, and its log lines go to standard output.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CustomActionAttribute : Attribute
    {
    }

    public enum ActionResult
    {
        Success,
        Failure
    }

    public class Session
    {
        private Dictionary<String, String> properties = new Dictionary<String, String>();

        // A property that was never set reads as an empty string.
        public String this[String property]
        {
            get { return properties.TryGetValue(property, out String value) ? value : ""; }
            set { properties[property] = value; }
        }

        public void Log(String msg)
        {
            Console.WriteLine(msg);
        }
    }
}

// Stand-in for Microsoft.Deployment.WindowsInstaller: the session that Windows Installer hands to a
// custom action. It holds the properties it is given and logs to the console.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        Failure,
        NotExecuted
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Session
    {
        private readonly IDictionary<string, string> properties;

        public Session(IDictionary<string, string> properties)
        {
            this.properties = properties;
        }

        /// <summary>An unset property reads as an empty string, as in Windows Installer.</summary>
        public string Property(string name)
        {
            string value;
            return properties.TryGetValue(name, out value) ? value : "";
        }

        public void Log(string message)
        {
            Console.WriteLine(message);
        }

        public ActionResult HandleErrors(Action action)
        {
            try
            {
                action();
                return ActionResult.Success;
            }
            catch (Exception e)
            {
                Log(e.ToString());
                return ActionResult.Failure;
            }
        }
    }
}

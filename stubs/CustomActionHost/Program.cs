// Stand-in for Windows Installer's part in a custom action: calls the [CustomAction] method of the
// given assembly with a Session holding the given properties, prints the log and the result, and
// exits non-zero on Failure.
// Usage: CustomActionHost.exe ASSEMBLY ACTION [NAME=VALUE ...]
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

static class Program
{
    static int Main(string[] args)
    {
        var method = Assembly.LoadFrom(args[0]).GetTypes()
            .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
            .Single(m => m.Name == args[1] && m.IsDefined(typeof(CustomActionAttribute), false));
        var properties = args.Skip(2).ToDictionary(a => a.Substring(0, a.IndexOf('=')), a => a.Substring(a.IndexOf('=') + 1));
        var result = (ActionResult)method.Invoke(null, new object[] { new Session(properties) });
        Console.WriteLine("{0}: {1}", args[1], result);
        return result == ActionResult.Failure ? 1 : 0;
    }
}

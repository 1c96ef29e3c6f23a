// Stand-in for WixSharp's compiler: saves the WiX source beside the output, then runs candle and
// light from the folder that WIXSHARP_WIXDIR names. A failed tool fails the build.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using WixSharp.CommonTasks;

namespace WixSharp
{
    public class WixExtension
    {
        public static readonly WixExtension Util = new WixExtension("WixUtilExtension");

        public WixExtension(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public static class Compiler
    {
        public static string LightOptions = "";

        internal const string WixNamespace = "http://schemas.microsoft.com/wix/2006/wi";

        internal static string Build(XDocument document, string output, IEnumerable<string> extensions, string lightInputs)
        {
            var source = Path.ChangeExtension(output, ".wxs");
            var objectFile = Path.ChangeExtension(output, ".wixobj");
            // The document is built without a namespace and saved in WiX's, as its handlers see it.
            System.IO.File.WriteAllText(Tasks.Native(source),
                document.ToString().Replace("<Wix>", "<Wix xmlns=\"" + WixNamespace + "\">"));

            var ext = string.Concat(extensions.Distinct().Select(e => " -ext " + e));
            Tasks.Run("candle.exe", $"-nologo{ext} -out \"{objectFile}\" \"{source}\"");
            Tasks.Run("light.exe", $"-nologo{ext} \"{objectFile}\"{lightInputs} -out \"{output}\" {LightOptions}");
            return output;
        }
    }
}

namespace WixSharp.CommonTasks
{
    public static class Tasks
    {
        /// <summary>The path with '\' read as a separator, as Windows reads it.</summary>
        public static string Native(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        public static void Run(string tool, string arguments)
        {
            var wixDir = Environment.GetEnvironmentVariable("WIXSHARP_WIXDIR");
            if (string.IsNullOrEmpty(wixDir))
                throw new ApplicationException("WIXSHARP_WIXDIR does not name the WiX tools folder");

            var process = new System.Diagnostics.Process
            {
                StartInfo =
                {
                    FileName = Path.Combine(wixDir, tool),
                    Arguments = arguments,
                    UseShellExecute = false
                }
            };
            Console.WriteLine("{0} {1}", tool, arguments);
            process.Start();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new ApplicationException($"{tool} failed with exit code {process.ExitCode}");
        }
    }
}

/*
 * Drives Installer.exe end to end for the tests: each instance builds a private work folder,
 * copies in the built program, lays out the inputs with stubs/layout.sh, writes the app config
 * from its arguments and runs the program under mono. The exit code and combined output are kept,
 * and helpers read the files it produced from bin/Release. The static Run helper is also used to
 * run tools such as chmod, with the stub WiX and signing tools first on the PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Installer.Tests
{
    /// <summary>
    /// One run of the built Installer.exe as its users start it: in a working folder of its own
    /// with bin\Release, the images and an installer folder laid out by stubs/layout.sh.
    /// </summary>
    public class InstallerRun
    {
        /// <summary>
        /// Computed once per test process by walking up from the test binaries to the folder
        /// holding Installer.slnx.
        /// </summary>
        public static readonly string Repo = FindRepo();

        public InstallerRun(string buildTasks, string locale = "", string sign = "false",
            string insigniaExe = "insignia.exe", Action<InstallerRun> prepare = null)
        {
            // A new GUID folder per run keeps parallel runs and fixtures from sharing outputs.
            Work = Path.Combine(Path.GetTempPath(), "installer-tests", Guid.NewGuid().ToString("N"), "work");
            var bin = Path.Combine(Work, "bin", "Release");
            Directory.CreateDirectory(bin);
            var built = Path.Combine(Repo, "001_Installer", "bin", "Release");
            foreach (var file in Directory.GetFiles(built, "*.dll").Append(Path.Combine(built, "Installer.exe")))
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            Run("ln", $"-s \"{Path.Combine(Repo, "001_Installer", "Images")}\" Images", Work);
            Run("bash", $"\"{Path.Combine(Repo, "stubs", "layout.sh")}\" .", Work);
            // Runs after the layout and before the config is written, so a test can add, delete or
            // replace inputs the program will see.
            prepare?.Invoke(this);

            new XDocument(new XElement("configuration", new XElement("appSettings",
                new Dictionary<string, string>
                {
                    { "installerFolder", "installer" },
                    { "buildTasks", buildTasks },
                    { "locale", locale },
                    { "sign", sign },
                    { "insigniaExe", insigniaExe },
                    { "msVs2008Sp1MfcSecurityUpdate.zip", "msVs2008Sp1MfcSecurityUpdate.zip" }
                }.Select(s => new XElement("add", new XAttribute("key", s.Key), new XAttribute("value", s.Value))))))
                .Save(Path.Combine(bin, "Installer.exe.config"));

            ExitCode = Run("mono", "bin/Release/Installer.exe", Work, out var output);
            Output = output;
        }

        public string Work { get; }

        public string Installer => Path.Combine(Work, "installer");

        public string Output { get; }

        public int ExitCode { get; }

        public string Bin(string name) => Path.Combine(Work, "bin", "Release", name);

        public bool Built(string name) => File.Exists(Bin(name));

        /// <summary>The WiX source saved beside a package or bundle.</summary>
        public XDocument Source(string name) => XDocument.Load(Bin(Path.ChangeExtension(name, ".wxs")));

        /// <summary>
        /// Matches on local name only, so WiX namespaces need not be given.
        /// </summary>
        public IEnumerable<XElement> Elements(string name, string localName) =>
            Source(name).Descendants().Where(e => e.Name.LocalName == localName);

        public List<string> Entries(string name)
        {
            // The built packages and bundles are opened as zip archives; entry names use forward
            // slashes.
            using (var archive = ZipFile.OpenRead(Bin(name)))
                return archive.Entries.Select(e => e.FullName).ToList();
        }

        public static int Run(string program, string arguments, string folder) => Run(program, arguments, folder, out _);

        public static int Run(string program, string arguments, string folder, out string output)
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            var stubs = Path.Combine(Repo, "stubs");
            // Prepending the stub folders makes the WiX and signing tool names resolve to the
            // stubs instead of any real tools.
            start.EnvironmentVariables["PATH"] = $"{stubs}/wix:{stubs}/signing:" + Environment.GetEnvironmentVariable("PATH");
            start.EnvironmentVariables["WIXSHARP_WIXDIR"] = Path.Combine(stubs, "wix");
            // Lets mono map backslash paths and file name case onto the file system, since the
            // program builds Windows-style paths.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to the end,
                // so a full error pipe cannot block the child. The output holds all of stdout
                // followed by all of stderr, not interleaved.
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static string FindRepo()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "Installer.slnx")))
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }
    }
}

/*
 * Calls the custom actions directly, with Session objects built from "NAME=value" strings, and
 * checks their results against a fresh temporary folder. External programs the actions start are
 * replaced by small shell scripts that append their name and arguments to calls.log, so a test can
 * compare the exact command lines afterwards. Some facts touch the current user's registry and one
 * starts a real process, and the .NET install path they change is restored in a finally block.
 * Each result checks how HandleErrors and the actions map outcomes to Success, Failure or
 * NotExecuted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Installer.CustomActions;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    public class CustomActionTests
    {
        /// <summary>
        /// xUnit creates a new instance for each fact, so every fact gets its own empty folder and
        /// calls.log.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "installer-tests", Guid.NewGuid().ToString("N"));

        public CustomActionTests()
        {
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Each string is split at its first '=', so a value may itself contain '='; a repeated
        /// name makes ToDictionary throw. With no arguments every property reads as empty.
        /// </summary>
        private static Session Session(params string[] properties) =>
            new Session(properties.ToDictionary(p => p.Substring(0, p.IndexOf('=')), p => p.Substring(p.IndexOf('=') + 1)));

        private string In(string name) => Path.Combine(folder, name);

        /// <summary>A program that appends its name and arguments to calls.log.</summary>
        private void Recorder(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The script prints "done" on stdout besides logging the call, and uses basename so
            // logged calls start with the bare program name.
            File.WriteAllText(path, $"#!/bin/sh\necho \"$(basename \"$0\") $*\" >> \"{In("calls.log")}\"\necho done\n");
            // The file must be executable before an action can start it.
            InstallerRun.Run("chmod", $"+x \"{path}\"", folder);
        }

        /// <summary>
        /// A missing log means nothing was started, which reads as an empty array rather than an
        /// error.
        /// </summary>
        private string[] Calls() => File.Exists(In("calls.log")) ? File.ReadAllLines(In("calls.log")) : new string[0];

        [Fact]
        public void Sorse_registers_and_unregisters_with_its_configurators_and_removes_the_install_log()
        {
            Recorder(In("SORSEConfig.exe"));
            Recorder(In("SORSEConfig64.exe"));
            File.WriteAllText(In("SORSE64.dll"), "");
            File.WriteAllText(In("install.log"), "");
            var session = Session("INSTALL_DIR=" + folder);

            // Register, unregister and log removal run in install-then-uninstall order against the
            // same folder.
            Assert.Equal(ActionResult.Success, SorseCustomActions.RegisterSorseApp(session));
            Assert.Equal(ActionResult.Success, SorseCustomActions.UnregisterSorseApp(session));
            Assert.Equal(ActionResult.Success, SorseCustomActions.RemoveSorseInstallLog(session));

            // Registration passes full paths and a log, and only the 32-bit call re-registers the
            // schema; unregistration passes bare dll names.
            Assert.Equal(new[]
            {
                $"SORSEConfig.exe /nogui /enableall /registerdll {In("SORSE.dll")} /reregisterschema /log {In("install.log")}",
                $"SORSEConfig64.exe /nogui /enableall /registerdll {In("SORSE64.dll")} /log {In("install.log")}",
                "SORSEConfig.exe /nogui /disableall /unregisterdll SORSE.dll /unregisterschema",
                "SORSEConfig64.exe /nogui /disableall /unregisterdll SORSE64.dll /unregisterschema"
            }, Calls());
            Assert.False(File.Exists(In("install.log")));
        }

        [Fact]
        public void Sorse_without_the_64_bit_files_runs_the_32_bit_configurator_only()
        {
            Recorder(In("SORSEConfig.exe"));
            var session = Session("INSTALL_DIR=" + folder);

            Assert.Equal(ActionResult.Success, SorseCustomActions.RegisterSorseApp(session));
            Assert.Equal(ActionResult.Success, SorseCustomActions.UnregisterSorseApp(session));
            // Without the 64-bit configurator and dll, one register and one unregister call go to
            // the 32-bit configurator only.
            Assert.Equal(2, Calls().Length);
            Assert.All(Calls(), call => Assert.StartsWith("SORSEConfig.exe ", call));
            // A missing install folder makes registration throw, which HandleErrors turns into
            // Failure.
            Assert.Equal(ActionResult.Failure, SorseCustomActions.RegisterSorseApp(Session("INSTALL_DIR=" + In("missing"))));
        }

        [Fact]
        public void Fiberizer_desktop_registers_the_file_type_for_the_user_and_makes_the_logs_directory()
        {
            const string key = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.sor";
            var logs = Session("LOGS_DIRECTORY=" + In("Logs"));

            // The file type actions need no properties, so an empty session is enough.
            Assert.Equal(ActionResult.Success, FiberizerDesktopCustonActions.RegisterFileTypeHKCU(Session()));
            using (var openWith = Registry.CurrentUser.OpenSubKey(key + @"\OpenWithList"))
            using (var userChoice = Registry.CurrentUser.OpenSubKey(key + @"\UserChoice"))
            {
                Assert.Equal("fiberizer.exe", openWith.GetValue("a"));
                Assert.Equal("a", openWith.GetValue("MRUList"));
                Assert.Equal(@"Applications\fiberizer.exe", userChoice.GetValue("Progid"));
            }
            Assert.Equal(ActionResult.Success, FiberizerDesktopCustonActions.UnRegisterFileTypeHKCU(Session()));
            // Unregistering removes the whole .sor key, not only the values written above.
            Assert.Null(Registry.CurrentUser.OpenSubKey(key));

            Assert.Equal(ActionResult.Success, FiberizerDesktopCustonActions.CreateLogsDirectory(logs));
            Assert.True(Directory.Exists(In("Logs")));
            // A file inside the folder shows that removal also deletes a non-empty directory.
            File.WriteAllText(In("Logs/app.log"), "");
            Assert.Equal(ActionResult.Success, FiberizerDesktopCustonActions.RemoveLogsDirectory(logs));
            Assert.False(Directory.Exists(In("Logs")));
        }

        [Fact]
        public void Fiberizer_desktop_plus_jits_cleans_up_and_sets_the_default_locale()
        {
            const string dotNetKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
            var previous = Registry.GetValue(dotNetKey, "InstallPath", null);
            // PreJit and UnJit find ngen through this registry value; the recorder is placed only
            // under Framework beside the Framework64 path set here.
            Registry.SetValue(dotNetKey, "InstallPath", In("Framework64") + "/");
            Recorder(In("Framework/ngen.exe"));
            var appFile = In("FiberizerWeb.Wpf.exe");
            File.WriteAllText(appFile, "");
            File.WriteAllText(In("a.tmp"), "");
            var config = In("FiberizerWeb.Wpf.exe.config");
            new XDocument(new XElement("configuration", new XElement("appSettings"))).Save(config);
            try
            {
                Assert.Equal(ActionResult.Success, FiberizerDesktopPlusCustomActions.PreJit(Session("APP_FILE=" + appFile)));
                Assert.Equal(ActionResult.Success, FiberizerDesktopPlusCustomActions.UnJit(Session("APP_FILE=" + appFile)));
            }
            finally
            {
                // Restored even when an action fails; a value that was absent before comes back as
                // an empty string.
                Registry.SetValue(dotNetKey, "InstallPath", previous ?? "");
            }
            Assert.Equal(new[] { $"ngen.exe install {appFile}", $"ngen.exe uninstall {appFile}" }, Calls());

            Assert.Equal(ActionResult.Success, FiberizerDesktopPlusCustomActions.SetDefaultLocale(Session("CONFIG_FILE=" + config, "DEFAULT_LOCALE=pt-BR")));
            // SetDefaultLocale must leave exactly one add element with key Locale and the given
            // value.
            var setting = XDocument.Load(config).Root.Element("appSettings").Elements("add").Single();
            Assert.Equal("Locale", (string)setting.Attribute("key"));
            Assert.Equal("pt-BR", (string)setting.Attribute("value"));

            Assert.Equal(ActionResult.Success, FiberizerDesktopPlusCustomActions.RemoveTempFiles(Session("INSTALL_DIR=" + folder)));
            Assert.False(File.Exists(In("a.tmp")));
            Assert.Equal(ActionResult.Success, FiberizerDesktopPlusCustomActions.RemovePreviousConfigFile(Session("CONFIG_FILE=" + config)));
            Assert.False(File.Exists(config));
        }

        [Fact]
        public void Fiberizer_desktop_plus_skips_what_is_already_done_or_missing()
        {
            Directory.CreateDirectory(In("Logs"));

            // An existing logs folder and a missing application file each make the action skip
            // with NotExecuted.
            Assert.Equal(ActionResult.NotExecuted, FiberizerDesktopPlusCustomActions.CreateLogsFolder(Session("LOGS_FOLDER=" + In("Logs"))));
            Assert.Equal(ActionResult.NotExecuted, FiberizerDesktopPlusCustomActions.PreJit(Session("APP_FILE=" + In("missing.exe"))));
            Assert.Equal(ActionResult.NotExecuted, FiberizerDesktopPlusCustomActions.UnJit(Session("APP_FILE=" + In("missing.exe"))));
            // A missing config file is an error, not a skip.
            Assert.Equal(ActionResult.Failure, FiberizerDesktopPlusCustomActions.SetDefaultLocale(Session("CONFIG_FILE=" + In("missing.config"))));
        }

        [Fact]
        public void Ltsync_removes_the_logs()
        {
            File.WriteAllText(In("ltsync.log"), "");
            File.WriteAllText(In("ltsync.cfg"), "");

            Assert.Equal(ActionResult.Success, LTSyncCustomActions.RemoveLogs(Session("INSTALL_DIR=" + folder)));
            // Only the .log file is deleted; other files in the install folder stay.
            Assert.Equal(new[] { In("ltsync.cfg") }, Directory.GetFiles(folder));
        }

        [Fact]
        public void Ltsync_ends_a_running_ltsync_when_the_logs_cannot_be_deleted()
        {
            // A copy of sleep named ltsync stands in for the running application the action must
            // end.
            File.Copy("/bin/sleep", In("ltsync"));
            InstallerRun.Run("chmod", $"+x \"{In("ltsync")}\"", folder);
            using (var ltsync = Process.Start(In("ltsync"), "60"))
            {
                // The logs cannot be removed from a missing folder, yet the action returns Success
                // and must end the process within ten seconds.
                Assert.Equal(ActionResult.Success, LTSyncCustomActions.RemoveLogs(Session("INSTALL_DIR=" + In("missing"))));
                Assert.True(ltsync.WaitForExit(10000));
            }
        }
    }
}

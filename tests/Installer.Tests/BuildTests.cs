/*
 * Integration checks on one shared build that runs all five build tasks with the German locale and
 * signing, then reads what it left behind. xUnit creates the FullRun fixture once for the class,
 * so Installer.exe runs once and every fact below inspects the same work folder. The facts read
 * the WiX sources saved beside each package, open the built packages and bundles as zip archives,
 * and scan the console output for the order of the signing steps. A failed build makes each fact
 * fail in its constructor, with the whole output as the message.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Installer.Tests
{
    /// <summary>All five tasks with a locale and signing on, as the README's start runs them.</summary>
    public class FullRun
    {
        /// <summary>
        /// The task list mixes case, spacing and empty-looking gaps around the commas, so every
        /// fact here also shows that all five tokens were still recognised. The signing fact below
        /// expects smctl lines from this run, so this sign value leads to signing.
        /// </summary>
        public readonly InstallerRun Run = new InstallerRun(" sorse, FD , fd+,LTSync , fiberscope", locale: "de", sign: "",
            prepare: run =>
            {
                // The satellite assembly is laid out before the config is written and
                // Installer.exe starts, so the bundle fact can find it as a payload.
                Directory.CreateDirectory(run.Bin("de"));
                File.WriteAllText(run.Bin("de/Languages.resources.dll"), "satellite");
            });
    }

    /// <summary>
    /// IClassFixture makes xUnit build FullRun once and pass the same instance to every test
    /// object, so the slow installer run is not repeated per fact.
    /// </summary>
    public class BuildTests : IClassFixture<FullRun>
    {
        private readonly InstallerRun run;

        public BuildTests(FullRun fullRun)
        {
            run = fullRun.Run;
            // Passing the output as the message puts the run's log in the failure of every fact
            // when the build itself went wrong.
            Assert.True(run.ExitCode == 0, run.Output);
        }

        /// <summary>
        /// Reads the Product Version from the .wxs saved beside the package, not from the package
        /// itself; Single throws if the source has no Product or more than one.
        /// </summary>
        private string Version(string msi) => (string)run.Elements(msi, "Product").Single().Attribute("Version");

        /// <summary>
        /// Ids of the Chain's direct children in document order, so the assertions check both which
        /// packages a bundle holds and their install order.
        /// </summary>
        private string[] Chain(string bundle) =>
            run.Elements(bundle, "Chain").Single().Elements().Select(e => (string)e.Attribute("Id")).ToArray();

        /// <summary>
        /// Formats each Custom element as "Action, name of its second attribute, that attribute's
        /// value, condition text", for example "RegisterSorseApp After InstallFiles NOT Installed".
        /// This depends on After or Before being the second attribute written.
        /// </summary>
        private string[] Actions(string msi) =>
            run.Elements(msi, "Custom").Select(e => $"{e.Attribute("Action").Value} {e.Attributes().ElementAt(1).Name} {e.Attributes().ElementAt(1).Value} {e.Value}").ToArray();

        [Fact]
        public void Sorse_builds_both_packages_after_copying_the_merge_modules_and_a_bundle()
        {
            // The merge module packages must have been copied into the bundle folder before the
            // Sorse packages and bundle were built.
            Assert.True(File.Exists(Path.Combine(run.Installer, "bundle", "Sorse_MergeModules.msi")));
            Assert.True(File.Exists(Path.Combine(run.Installer, "bundle", "Sorse_MergeModules64.msi")));
            // The 64-bit dll goes only into the 64-bit package; the next line checks that the
            // 32-bit package leaves it out.
            Assert.Contains("installer/bundle/Sorse/SORSE64.dll", run.Entries("Sorse64.msi"));
            Assert.DoesNotContain("installer/bundle/Sorse/SORSE64.dll", run.Entries("Sorse.msi"));
            Assert.Equal(new[] { "Netfx45FullP", "Sorse_MergeModules", "Sorse_MergeModules64", "Sorse", "Sorse64" }, Chain("Sorse_3.1.0.exe"));
            Assert.Contains("RegisterSorseApp After InstallFiles NOT Installed", Actions("Sorse.msi"));
        }

        [Fact]
        public void Fd_builds_the_driver_from_the_inf_version_the_desktop_packages_and_a_bundle()
        {
            // The driver package takes its version from the inf file, so it differs from the
            // desktop packages' 2.4.0.0.
            Assert.Equal("2.12.24", Version("OpxBoxUsbDriver64.msi"));
            Assert.Equal("2.4.0.0", Version("FiberizerDesktop.msi"));
            Assert.Contains("installer/bundle/FD/fiberizer.exe", run.Entries("FiberizerDesktop64.msi"));
            // Each Set_ action runs just before the action of the same name and passes it its
            // property, such as the LOGS_DIRECTORY value checked below.
            Assert.Equal(new[]
            {
                "RegisterFileTypeHKCU After InstallFiles NOT Installed",
                "CreateLogsDirectory After InstallFiles NOT Installed",
                "Set_CreateLogsDirectory Before CreateLogsDirectory NOT Installed",
                "UnRegisterFileTypeHKCU Before RemoveFiles REMOVE=\"ALL\"",
                "RemoveLogsDirectory Before RemoveFiles REMOVE=\"ALL\"",
                "Set_RemoveLogsDirectory Before RemoveLogsDirectory REMOVE=\"ALL\""
            }, Actions("FiberizerDesktop.msi"));
            Assert.Contains(run.Elements("FiberizerDesktop.msi", "CustomAction"),
                e => (string)e.Attribute("Value") == "LOGS_DIRECTORY=[INSTALL_DIR]Logs");
            Assert.Equal(new[] { "Netfx45FullP", "TraceReport_MergeModules_x86", "FiberizerDesktop", "FiberizerDesktop64", "OpxBoxUsbDriver", "OpxBoxUsbDriver64" },
                Chain("FiberizerDesktop_2.4.0.exe"));
        }

        [Fact]
        public void Fd_plus_builds_packages_with_localized_templates_folders_associations_and_a_locale_bundle()
        {
            // With locale de, the localized templates replace the defaults, so the German
            // Bericht.repx ends up in ReportTemplates and the LocalizedReportTemplates folder is
            // gone.
            var templates = Path.Combine(run.Installer, "bundle", "FD+", "Samples");
            Assert.True(File.Exists(Path.Combine(templates, "ReportTemplates", "Bericht.repx")));
            Assert.False(Directory.Exists(Path.Combine(templates, "LocalizedReportTemplates")));

            var entries = run.Entries("FiberizerDesktopPlus64.msi");
            Assert.Contains("bin/Release/ox.sdf", entries);
            Assert.Contains("packages/EntityFramework.6.1.1/tools/migrate.exe", entries);
            Assert.Contains("installer/bundle/FD+/Libs/Fonts/Report.ttf", entries);
            // The amd64 SQL CE dll goes only into the 64-bit package, as the next line checks
            // against the 32-bit one.
            Assert.Contains("installer/bundle/FD+/amd64/sqlceme40.dll", entries);
            Assert.DoesNotContain("installer/bundle/FD+/amd64/sqlceme40.dll", run.Entries("FiberizerDesktopPlus.msi"));
            // Debug symbols, XML docs and Visual Studio host executables must be filtered out of
            // the package.
            Assert.DoesNotContain(entries, e => e.EndsWith(".pdb") || e.EndsWith(".xml") || e.Contains(".vshost.exe"));
            Assert.Equal(new[] { "sor", "oxlts", "oxscout" }, run.Elements("FiberizerDesktopPlus64.msi", "Extension").Select(e => (string)e.Attribute("Id")));
            Assert.Contains("SetDefaultLocale After InstallFiles NOT Installed", Actions("FiberizerDesktopPlus.msi"));
            // The bundle name ends in the locale, here ".de", after the version read from the
            // application.
            Assert.Equal(new[] { "Netfx45FullP", "FiberizerDesktopPlus", "FiberizerDesktopPlus64" }, Chain("FiberizerDesktopPlus_5.2.1_20261213.de.exe"));
        }

        [Fact]
        public void Ltsync_builds_the_driver_with_the_next_inf_version_its_packages_and_a_bundle()
        {
            // Both driver packages carry the same version, 4.5.7, read from the driver's inf file.
            Assert.Equal("4.5.7", Version("FxXxxUsbDriver.msi"));
            Assert.Equal("4.5.7", Version("FxXxxUsbDriver64.msi"));
            Assert.Contains("installer/bundle/LTSync/LIB/Meter.dll", run.Entries("LTSync64.msi"));
            Assert.Equal(new[] { "Netfx45FullP", "LTSync", "LTSync64", "FxXxxUsbDriver", "FxXxxUsbDriver64" }, Chain("LTSync_1.7.3.exe"));
        }

        [Fact]
        public void Fiberscope_builds_both_packages_and_a_bundle()
        {
            Assert.Contains("installer/bundle/Fiberscope/etc_gui/gui.ini", run.Entries("FiberizerScope.msi"));
            Assert.Equal("x64", (string)run.Elements("FiberizerScope64.msi", "Package").Single().Attribute("Platform"));
            Assert.Equal(new[] { "Netfx45FullP", "TraceReport_MergeModules_x86", "FiberizerScope", "FiberizerScope64" }, Chain("FiberizerScope_4.0.2.exe"));
        }

        [Fact]
        public void Everyone_may_only_read_and_run_the_install_folders_and_write_the_data_folders()
        {
            // Maps each Permission to the name of its nearest enclosing Directory (Ancestors walks
            // outward from the parent) plus the rights set to "yes", for example "Logs:
            // GenericRead GenericWrite GenericExecute".
            string[] Permissions(string msi) => run.Elements(msi, "Permission").Select(p =>
                p.Ancestors().First(d => d.Name.LocalName == "Directory").Attribute("Name").Value + ": " +
                string.Join(" ", p.Attributes().Where(a => a.Value == "yes").Select(a => a.Name))).ToArray();

            // Install folders grant only read and execute; data folders such as Database and Logs
            // also grant write.
            Assert.Equal(new[] { "Scope: GenericRead GenericExecute" }, Permissions("FiberizerScope64.msi"));
            Assert.Equal(new[] { "LTSync: GenericRead GenericExecute" }, Permissions("LTSync.msi"));
            Assert.Equal(new[] { "Fiberizer Desktop Plus: GenericRead GenericExecute", "Database: GenericRead GenericWrite GenericExecute" },
                Permissions("FiberizerDesktopPlus.msi"));
            Assert.Equal(new[] { "Fiberizer: GenericRead GenericExecute", "Logs: GenericRead GenericWrite GenericExecute" },
                Permissions("FiberizerDesktop64.msi"));
        }

        [Fact]
        public void Locale_writes_the_ui_settings_file_and_every_bundle_carries_it()
        {
            Assert.Contains("\"Locale\": \"de\"", File.ReadAllText(run.Bin("UISettings.json")));
            // The "*_*.exe" pattern picks the bundles, whose names hold an underscore before the
            // version, and skips Installer.exe.
            foreach (var bundle in Directory.GetFiles(run.Bin(""), "*_*.exe").Select(Path.GetFileName))
                Assert.Contains("bin/Release/UISettings.json", run.Entries(bundle));
        }

        [Fact]
        public void Bundles_get_the_dotnet_fragment_and_the_payloads()
        {
            var group = run.Elements("LTSync_1.7.3.exe", "PackageGroup").Single();
            Assert.Equal("Netfx45FullP", (string)group.Attribute("Id"));
            // Two registry searches feed the version variables that the detect condition below
            // compares.
            Assert.Equal(2, run.Elements("LTSync_1.7.3.exe", "RegistrySearch").Count());
            Assert.Equal("(Netfx4FullVersion >= v4.5.50709) AND (NOT VersionNT64 OR (Netfx4x64FullVersion >= v4.5.50709))",
                (string)group.Elements().Single().Attribute("DetectCondition"));
            var entries = run.Entries("LTSync_1.7.3.exe");
            Assert.Contains(entries, e => e.EndsWith("/bin/Release/Installer.exe"));
            Assert.Contains("Languages.dll", entries);
            Assert.Contains("de/Languages.resources.dll", entries);
            foreach (var payload in new[] { "InstallerUI.dll", "Newtonsoft.Json.dll", "WixSharp.dll", "ICSharpCode.SharpZipLib.dll", "msVs2008Sp1MfcSecurityUpdate.zip" })
                Assert.Contains("bin/Release/" + payload, entries);
            Assert.Contains("installer/bundle/dotNetFx45_Full_x86_x64.exe", entries);
            // The Name attribute may be missing on some payloads, so null reads as empty before
            // the suffix test.
            Assert.Contains(run.Elements("LTSync_1.7.3.exe", "Payload"), p => ((string)p.Attribute("Name") ?? "").EndsWith("de/Languages.resources.dll"));
        }

        [Fact]
        public void Every_msi_is_signed_before_the_bundles_and_each_bundle_in_four_steps()
        {
            var lines = run.Output.Split('\n');
            // Each signed package writes one "smctl: signed ....msi" line; all fourteen must come
            // before the first "injecting" line, so packages are signed before any bundle work
            // starts.
            var signedMsis = lines.Where(l => Regex.IsMatch(l, @"^smctl: signed .*\.msi")).ToList();
            Assert.Equal(14, signedMsis.Count);
            Assert.True(System.Array.IndexOf(lines, signedMsis.Last()) < System.Array.FindIndex(lines, l => l.StartsWith("injecting")));

            // && binds tighter than ||, so this keeps signing lines that are not for a .msi plus
            // every insignia line. Five bundles times four steps gives the expected 20.
            var bundleSteps = lines.Where(l => l.StartsWith("smctl: signed") && !l.EndsWith(".msi") || l.StartsWith("insignia:")).ToList();
            Assert.Equal(20, bundleSteps.Count);
            // Each bundle goes through four steps: detach its engine, sign engine.exe, reattach
            // it, then sign the whole bundle, checked here for Sorse, the first bundle built.
            Assert.Matches("detached the engine of .*Sorse_3.1.0.exe", bundleSteps[0]);
            Assert.Equal("smctl: signed engine.exe", bundleSteps[1]);
            Assert.Matches("attached the engine to .*Sorse_3.1.0.exe", bundleSteps[2]);
            Assert.Matches("smctl: signed .*Sorse_3.1.0.exe", bundleSteps[3]);
            // The detached engine.exe must be deleted from the work folder once it has been
            // reattached.
            Assert.False(File.Exists(Path.Combine(run.Work, "engine.exe")));
        }

        [Fact]
        public void MyWixExtensions_reads_versions_from_the_folder()
        {
            var folder = Path.Combine(run.Installer, "bundle", "FD+");
            Assert.Equal(new System.Version(5, 2, 1, 0), Infrastructure.MyWixExtensions.GetFileVersion(folder, "FiberizerWeb.Wpf.exe"));
            Assert.Equal("5.2.1_20261213", Infrastructure.MyWixExtensions.GetProductVersion(folder, "FiberizerWeb.Wpf.exe"));
        }
    }
}

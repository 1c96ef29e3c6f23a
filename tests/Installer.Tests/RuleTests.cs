/*
 * Starts a separate Installer.exe run for each configuration rule, since each needs its own
 * settings, and checks exit codes, output text and which files were built. The rules covered are
 * token matching of build tasks, parsing of the sign value, failure of a signing tool, missing
 * inputs and the English locale.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Installer.Tests
{
    /// <summary>The rules Installer.exe checks, each in a run of its own.</summary>
    public class RuleTests
    {
        [Fact]
        public void Build_tasks_match_whole_tokens_and_sign_false_runs_no_signing_tool()
        {
            // Only "FD+" and "ltsync" are whole tokens; "fdx", "sorse+" and "unknown" must build
            // nothing, and "FD+" must not build FD.
            var run = new InstallerRun("FD+ , ltsync, fdx, sorse+, unknown", sign: "false");

            Assert.True(run.ExitCode == 0, run.Output);
            Assert.True(run.Built("FiberizerDesktopPlus.msi") && run.Built("LTSync64.msi") && run.Built("FxXxxUsbDriver.msi"));
            Assert.False(run.Built("FiberizerDesktop.msi") || run.Built("OpxBoxUsbDriver.msi") || run.Built("Sorse.msi") || run.Built("FiberizerScope.msi"));
            // With no locale the bundle name keeps an empty locale part, leaving two dots before
            // "exe".
            Assert.True(run.Built("FiberizerDesktopPlus_5.2.1_20261213..exe") && run.Built("LTSync_1.7.3.exe"));
            Assert.Equal(2, Directory.GetFiles(run.Bin(""), "*_*.exe").Length);
            Assert.DoesNotContain("smctl", run.Output);
            Assert.DoesNotContain("insignia", run.Output);
            // Without fd or fiberscope the bundles carry neither SharpZipLib nor the MFC update,
            // and without a locale no UI settings file.
            var entries = run.Entries("LTSync_1.7.3.exe");
            Assert.Contains("bin/Release/WixSharp.dll", entries);
            Assert.DoesNotContain("bin/Release/ICSharpCode.SharpZipLib.dll", entries);
            Assert.DoesNotContain("bin/Release/msVs2008Sp1MfcSecurityUpdate.zip", entries);
            Assert.False(run.Built("UISettings.json"));
        }

        [Fact]
        public void A_sign_value_other_than_true_or_false_ends_the_run_after_the_msis()
        {
            // "yes" is not parsed as a Boolean, so the run fails after the packages are built and
            // before any signing or bundle.
            var run = new InstallerRun("fiberscope", sign: "yes");

            Assert.NotEqual(0, run.ExitCode);
            Assert.Contains("String was not recognized as a valid Boolean", run.Output);
            Assert.True(run.Built("FiberizerScope64.msi"));
            Assert.DoesNotContain("smctl", run.Output);
            Assert.False(run.Built("FiberizerScope_4.0.2.exe"));
        }

        [Fact]
        public void A_failing_signing_step_ends_the_process_with_its_message()
        {
            // The false command always exits non-zero, so the first insignia step fails and
            // engine.exe is never signed.
            var run = new InstallerRun("fiberscope", sign: "true", insigniaExe: "false");

            Assert.NotEqual(0, run.ExitCode);
            Assert.Contains("Bundle signing failed! Break.", run.Output);
            Assert.Contains("Error signing bin\\Release\\FiberizerScope_4.0.2.exe", run.Output);
            Assert.DoesNotContain("smctl: signed engine.exe", run.Output);
        }

        [Fact]
        public void An_empty_product_folder_stops_the_build()
        {
            var run = new InstallerRun("fiberscope", prepare: r =>
            {
                // Emptying the product folder after layout leaves the build with no files for its
                // package.
                foreach (var file in Directory.GetFiles(Path.Combine(r.Installer, "bundle", "Fiberscope")))
                    File.Delete(file);
            });

            Assert.NotEqual(0, run.ExitCode);
            Assert.Contains("No files for Msi provided", run.Output);
            Assert.False(run.Built("FiberizerScope.msi"));
        }

        [Fact]
        public void An_inf_without_a_driver_version_stops_the_driver_build()
        {
            var run = new InstallerRun("ltsync", prepare: r =>
                File.WriteAllText(Path.Combine(r.Installer, "bundle", "FX-40-45-50", "FX-AB.inf"), "[Version]\nClass=USB\n"));

            Assert.NotEqual(0, run.ExitCode);
            Assert.Contains("Version parsing exception", run.Output);
            Assert.False(run.Built("FxXxxUsbDriver.msi"));
        }

        [Fact]
        public void The_english_locale_keeps_the_report_templates()
        {
            // With locale en, an empty English template folder leaves the default templates in
            // place; the localized folder is still removed.
            var run = new InstallerRun("fd+", locale: "en", prepare: r =>
                Directory.CreateDirectory(Path.Combine(r.Installer, "bundle", "FD+", "Samples", "LocalizedReportTemplates", "en")));

            Assert.True(run.ExitCode == 0, run.Output);
            var samples = Path.Combine(run.Installer, "bundle", "FD+", "Samples");
            Assert.False(File.Exists(Path.Combine(samples, "ReportTemplates", "Bericht.repx")));
            Assert.False(Directory.Exists(Path.Combine(samples, "LocalizedReportTemplates")));
            Assert.True(run.Built("FiberizerDesktopPlus_5.2.1_20261213.en.exe"));
        }
    }
}

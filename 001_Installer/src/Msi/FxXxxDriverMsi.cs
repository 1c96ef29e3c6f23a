/*
 * Builds two driver installer packages, one 32-bit and one 64-bit, from a single driver folder,
 * and hands back each .msi path as the caller enumerates Build. Build first copies the .inf into
 * the output folder and reads its DriverVer entry. It raises the third version part and passes
 * each package's file layout to BuildProject, which sets up a per-machine ManagedProject and
 * compiles it. Both packages point at the same copied .inf, so it stays in place until enumeration
 * ends and is deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using WixSharp;
using WixSharp.CommonTasks;
using WixSharp.Controls;
using File = WixSharp.File;

namespace Installer.Msi
{
    public class FxXxxDriverMsi
    {
        /// <summary>
        /// Iterator: nothing in this body runs until the caller enumerates. The finally block runs
        /// once enumeration completes or the enumerator is disposed, so each yielded package is
        /// already built when the cleanup happens.
        /// </summary>
        public static IEnumerable<string> Build()
        {
            var infFile = Path.Combine(@"bin\Release\", "FX-AB.inf");

            try
            {
                // Stops when the folder holds no top-level files; a missing folder makes
                // EnumerateFiles throw instead.
                if (!Directory.EnumerateFiles(FxXxxDriverFolder).Any()) throw new Exception("No files for Msi provided");

                System.IO.File.Copy(Path.Combine(FxXxxDriverFolder, "FX-AB.inf"), infFile, true);
                var match = Regex.Match(System.IO.File.ReadAllText(infFile), @"DriverVer\s*=.*,(\d*\.\d*\.\d*).*", RegexOptions.IgnoreCase);
                if (!match.Success) throw new Exception("Version parsing exception");
                var driverVersion = new Version(match.Groups[1].Value);
                // Only the third part changes, so 2.10.4 becomes 2.10.5; BuildProject parses this
                // string back into a Version.
                var nextDriverVersion = new Version(driverVersion.Major, driverVersion.Minor, driverVersion.Build + 1).ToString();

                yield return BuildProject(new Guid("22D3552E-7B28-4AE7-AEF6-DE59CAD5EDA6"),
                    new Guid("608CA225-BDCA-4BA0-B6A3-000485714FB8"),
                    Platform.x86, "FX-4x/5x/8x USB driver (32-bit)", nextDriverVersion,
                    new[]
                    {
                        new Dir(new Id("INSTALL_DIR"), @"%ProgramFiles%\BrasaTor\FX-XXX USB driver",
                            new Dir("i386", new DirFiles(Path.Combine(FxXxxDriverFolder, @"i386\*.*"))),
                            new File(Path.Combine(FxXxxDriverFolder, "fx-ab.cat")),
                            new File(infFile, new DriverInstaller
                            {
                                AddRemovePrograms = false,
                                DeleteFiles = true,
                                Legacy = true,
                                PlugAndPlayPrompt = false,
                                Sequence = 1,
                                Architecture = DriverArchitecture.x86
                            }))
                    },
                    "FxXxxUsbDriver.msi");

                // Uses the same layout and version as the 32-bit package, with its own product and
                // upgrade codes, the amd64 files and an amd64 driver entry.
                yield return BuildProject(new Guid("3F754608-9106-426F-AEC5-8F4581039FD8"),
                    new Guid("52BD5937-7E8A-49AF-8598-89D0426A392E"),
                    Platform.x64, "FX-4x/5x/8x USB driver (64-bit)", nextDriverVersion,
                    new[]
                    {
                        new Dir(new Id("INSTALL_DIR"), @"%ProgramFiles%\BrasaTor\FX-XXX USB driver",
                            new Dir("amd64", new DirFiles(Path.Combine(FxXxxDriverFolder, @"amd64\*.*"))),
                            new File(Path.Combine(FxXxxDriverFolder, "fx-ab.cat")),
                            new File(infFile, new DriverInstaller
                            {
                                AddRemovePrograms = false,
                                DeleteFiles = true,
                                Legacy = true,
                                PlugAndPlayPrompt = false,
                                Sequence = 1,
                                Architecture = DriverArchitecture.amd64
                            }))
                    },
                    "FxXxxUsbDriver64.msi");
            }
            finally
            {
                // File.Delete does not throw for a missing file, so this also holds when the copy
                // never happened.
                System.IO.File.Delete(infFile);
            }
        }

        /// <summary>
        /// Returns the path that BuildMsi writes under bin\Release. When Next is pressed on the
        /// welcome dialog, the install-directory dialog opens directly. InstallLocation reuses the
        /// INSTALL_DIR property defined by the layout's root Dir.
        /// </summary>
        private static string BuildProject(
            Guid guid,
            Guid upgradeCode, 
            WixSharp.Platform platform,
            string name,
            string version,
            Dir[] dirs,
            string resultingMsi)
        {
            var project = new ManagedProject
            {
                GUID = guid,
                UpgradeCode = upgradeCode,
                Platform = platform,
                Name = name,
                UI = WUI.WixUI_InstallDir,
                CustomUI = new DialogSequence().On(NativeDialogs.WelcomeDlg, Buttons.Next, new ShowDialog(NativeDialogs.InstallDirDlg, "1")),
                Version = new Version(version),
                InstallScope = InstallScope.perMachine,
                ControlPanelInfo =
                {
                    Manufacturer = "BrasaTor",
                    UrlInfoAbout = "http://www.welsalio.com/",
                    InstallLocation = "[INSTALL_DIR]"
                },
                Dirs = dirs
            };

            return project.BuildMsi(Path.Combine(@"bin\Release\", resultingMsi));
        }

        /// <summary>
        /// Set once during type initialization, before Build first reads it.
        /// </summary>
        private static readonly string FxXxxDriverFolder = Path.Combine(Settings.InstallerBundleFolder, "FX-40-45-50");
    }
}

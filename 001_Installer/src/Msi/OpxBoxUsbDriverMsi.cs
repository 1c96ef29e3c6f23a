/*
 * Builds 32-bit and 64-bit installer packages for a USB driver and hands back each .msi path as
 * the caller enumerates Build. Build copies the driver's .inf into the output folder and takes the
 * version from its DriverVer entry unchanged. It then passes a per-platform file layout to
 * BuildProject, which sets up a per-machine ManagedProject and compiles it. Both layouts reference
 * the same copied .inf, so it is deleted only after enumeration finishes.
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
    public class OpxBoxUsbDriverMsi
    {
        /// <summary>
        /// Iterator: the copy, the parsing and both builds run only as the caller enumerates. The
        /// finally block deletes the copied .inf when enumeration completes or the enumerator is
        /// disposed.
        /// </summary>
        public static IEnumerable<string> Build()
        {
            var infFile = Path.Combine(@"bin\Release\", "OPXBOX.inf");

            try
            {
                // Checks only for top-level files; a folder that does not exist makes
                // EnumerateFiles throw.
                if (!Directory.EnumerateFiles(OpxBoxUsbDriverFolder).Any()) throw new Exception("No files for Msi provided");

                System.IO.File.Copy(Path.Combine(OpxBoxUsbDriverFolder, "OPXBOX.inf"), infFile, true);
                var match = Regex.Match(System.IO.File.ReadAllText(infFile), @"DriverVer\s*=.*,(\d*\.\d*\.\d*).*", RegexOptions.IgnoreCase);
                if (!match.Success) throw new Exception("Version parsing exception");
                // Kept as a string; BuildProject turns it into a Version for both packages.
                var driverVersion = match.Groups[1].Value;

                // The 32-bit package installs the i386 folder, the catalog and the copied .inf,
                // and registers the .inf as an x86 driver without adding its own Add/Remove
                // Programs entry.
                yield return BuildProject(new Guid("890AB8A6-023C-49E8-88DB-4611D701A8F0"),
                    new Guid("745C2A7E-54C8-4785-A467-57BB010ED124"),
                    Platform.x86, "OPX-BOX/BOX+ USB driver (32-bit)", driverVersion,
                    new[]
                    {
                        new Dir(new Id("INSTALL_DIR"), @"%ProgramFiles%\BrasaTor\OPX BOX USB driver",
                            new Dir("i386", new DirFiles(Path.Combine(OpxBoxUsbDriverFolder, @"i386\*.*"))),
                            new File(Path.Combine(OpxBoxUsbDriverFolder, "opxbox.cat")),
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
                    "OpxBoxUsbDriver.msi");

                // Same version and layout shape as the 32-bit package, with separate product and
                // upgrade codes and amd64 files.
                yield return BuildProject(new Guid("E645B120-E76B-4938-9035-A1EB9AF49EEE"),
                    new Guid("FDB096B5-6967-42F6-B224-6700D7D09337"),
                    Platform.x64, "OPX-BOX/BOX+ USB driver (64-bit)", driverVersion,
                    new[]
                    {
                        new Dir(new Id("INSTALL_DIR"), @"%ProgramFiles%\BrasaTor\OPX BOX USB driver",
                            new Dir("amd64", new DirFiles(Path.Combine(OpxBoxUsbDriverFolder, @"amd64\*.*"))),
                            new File(Path.Combine(OpxBoxUsbDriverFolder, "opxbox.cat")),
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
                    "OpxBoxUsbDriver64.msi");
            }
            finally
            {
                // Runs after the caller resumes past the second yield or disposes the enumerator
                // early; deleting a file that was never copied does not throw.
                System.IO.File.Delete(infFile);
            }
        }

        /// <summary>
        /// Returns the path that BuildMsi writes under bin\Release. The custom sequence sends Next
        /// on the welcome dialog straight to the install-directory dialog.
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
        /// Initialized during type initialization, so it is ready before Build's body runs.
        /// </summary>
        static readonly string OpxBoxUsbDriverFolder = Path.Combine(Settings.InstallerBundleFolder, "OPXBOX");
    }
}

/*
 * Builds 32-bit and 64-bit installer packages for a shell extension; all of them share a version
 * that the static constructor reads from SORSEConfig.exe. Build copies two merge-module packages
 * from the source folder into the bundle folder, then yields each package's output path once it is
 * compiled. BuildProject lays out the shared help file, DLL and configurator, appends per-platform
 * files and Start menu shortcuts, and schedules elevated custom actions. These actions register on
 * first install, and on removal they unregister and clear a log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Installer.Infrastructure;
using WixSharp;
using WixSharp.CommonTasks;
using WixSharp.Controls;
using File = WixSharp.File;

namespace Installer.Msi
{
    public class SorseMsi
    {
        /// <summary>
        /// Iterator: the copies below and both builds happen only as the caller enumerates, not
        /// when Build is called.
        /// </summary>
        public static IEnumerable<string> Build()
        {
            // Copies already in the bundle folder are overwritten.
            System.IO.File.Copy(Path.Combine(SorseFilesDir, "MergeModules.msi"), Path.Combine(Settings.InstallerBundleFolder, "Sorse_MergeModules.msi"), true);
            System.IO.File.Copy(Path.Combine(SorseFilesDir, "MergeModules64.msi"), Path.Combine(Settings.InstallerBundleFolder, "Sorse_MergeModules64.msi"), true);

            // The 32-bit package adds no files beyond the shared list and gets a single
            // configurator shortcut.
            yield return BuildProject(
                new Guid("ECF94C45-FBD4-4EB9-AE38-4E3033716EC8"),
                new Guid("74458F72-CD6C-468D-9E08-DC1CCBCF166E"),
                Platform.x86,
                new WixEntity[0],
                new WixEntity[]
                {
                    new ExeFileShortcut("SOR Shell Extension Configurator", @"[INSTALL_DIR]SORSEConfig.exe", "")
                },
                "Sorse.msi");

            // The shared list already holds the 32-bit DLL and configurator, so this package
            // installs both bitnesses and offers a shortcut to each configurator.
            yield return BuildProject(
                new Guid("EAFB9FE9-DF6D-4AFF-BD0D-A6D99884444F"),
                new Guid("76B87ABA-DF7C-42CA-BEE4-F2454B6245B9"),
                Platform.x64,
                new WixEntity[]
                {
                    new File(Path.Combine(SorseFilesDir, "SORSE64.dll")),
                    new File(Path.Combine(SorseFilesDir, "SORSEConfig64.exe"))
                }, new WixEntity[]
                {
                    new ExeFileShortcut("SOR Shell Extension Configurator", @"[INSTALL_DIR]SORSEConfig64.exe", ""),
                    new ExeFileShortcut("SOR Shell Extension Configurator (32-bit)", @"[INSTALL_DIR]SORSEConfig.exe", "")
                },
                "Sorse64.msi");
        }

        private static string BuildProject(
            Guid guid,
            Guid upgradeCode,
            WixSharp.Platform platform, 
            WixEntity[] additionalInstallDirFiles, 
            WixEntity[] additionalFileShortcuts, 
            string resultingMsiName)
        {
            // Registration runs only when the product is not yet installed, after InstallFiles so
            // its files are on disk. Both removal actions run before RemoveFiles, while the files
            // still exist. Return.check makes a failing action abort the installation.
            var project = new ManagedProject
            {
                GUID = guid,
                UpgradeCode = upgradeCode,
                Platform = platform,
                Name = "SOR Shell Extension",
                UI = WUI.WixUI_InstallDir,
                CustomUI = new DialogSequence().On(NativeDialogs.WelcomeDlg, Buttons.Next, new ShowDialog(NativeDialogs.InstallDirDlg, "1")),
                Version = Version,
                InstallScope = InstallScope.perMachine,
                ControlPanelInfo =
                {
                    Manufacturer = "BrasaTor",
                    UrlInfoAbout = "http://www.welsalio.com/",
                    InstallLocation = "[INSTALL_DIR]"
                },
                Dirs = new[]
                {
                    new Dir(new Id("INSTALL_DIR"), @"%ProgramFiles%\BrasaTor\SOR Shell Extension",
                        new WixEntity[]
                        {
                            new File(Path.Combine(SorseFilesDir, "SOR Shell Extension.chm")),
                            new File(Path.Combine(SorseFilesDir, "SORSE.dll")),
                            new File(Path.Combine(SorseFilesDir, "SORSEConfig.exe"))
                        }.Concat(additionalInstallDirFiles).ToArray()),
                    new Dir(@"%ProgramMenu%\BrasaTor", additionalFileShortcuts)
                },
                Actions = new WixSharp.Action[]
                {
                    new ElevatedManagedAction("RegisterSorseApp", Return.check, When.After, Step.InstallFiles, Condition.NOT_Installed)
                    {
                        // Elevated actions run deferred and cannot read session properties
                        // directly, so the install folder is passed to them as custom action data
                        // named INSTALL_DIR.
                        UsesProperties = "INSTALL_DIR=[INSTALL_DIR]"
                    },
                    new ElevatedManagedAction("UnregisterSorseApp", Return.check, When.Before, Step.RemoveFiles, Condition.BeingRemoved)
                    {
                        UsesProperties = "INSTALL_DIR=[INSTALL_DIR]"
                    },
                    new ElevatedManagedAction("RemoveSorseInstallLog", Return.check, When.Before, Step.RemoveFiles, Condition.BeingRemoved)
                    {
                        UsesProperties = "INSTALL_DIR=[INSTALL_DIR]"
                    }
                }
            };

            return project.BuildMsi(Path.Combine(@"bin\Release\", resultingMsiName));
        }

        /// <summary>
        /// Taken from the file version of SORSEConfig.exe and applied to both packages.
        /// </summary>
        public static Version Version { get; }

        /// <summary>
        /// The product version string of the same executable, kept apart from Version.
        /// </summary>
        public static string ProductVersion { get; }

        static readonly string SorseFilesDir;

        /// <summary>
        /// Runs on first use of the class. An exception here reaches the caller wrapped in a
        /// TypeInitializationException, and the type stays unusable for the rest of the process.
        /// </summary>
        static SorseMsi()
        {
            SorseFilesDir = Path.Combine(Settings.InstallerBundleFolder, "Sorse");

            if (!Directory.EnumerateFiles(SorseFilesDir).Any()) throw new Exception("No files for Msi provided");

            Version = MyWixExtensions.GetFileVersion(SorseFilesDir, "SORSEConfig.exe");
            ProductVersion = MyWixExtensions.GetProductVersion(SorseFilesDir, "SORSEConfig.exe");
        }
    }
}

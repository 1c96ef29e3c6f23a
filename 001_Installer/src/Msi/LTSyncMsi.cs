/*
 * Builds two LTSync MSI packages, one for x86 and one for x64, from the LTSync folder of the
 * installer bundle. The static constructor runs on first use of the class. It throws when the
 * folder has no files, and reads Version and ProductVersion from ltsync.exe. Build is an iterator:
 * each package is built only when the caller enumerates it, and its MSI path is then yielded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Installer.Infrastructure;
using WixSharp;
using WixSharp.Controls;
using File = System.IO.File;

namespace Installer.Msi
{
    public class LTSyncMsi
    {
        private static readonly string LTSyncFilesDir;

        static LTSyncMsi()
        {
            LTSyncFilesDir = Path.Combine(Settings.InstallerBundleFolder, "LTSync");

            // A missing folder makes EnumerateFiles throw. Either failure surfaces as a
            // TypeInitializationException at first use of the class.
            if (!Directory.EnumerateFiles(LTSyncFilesDir).Any())
                throw new Exception("No files for Msi provided");

            Version = MyWixExtensions.GetFileVersion(LTSyncFilesDir, "ltsync.exe");
            ProductVersion = MyWixExtensions.GetProductVersion(LTSyncFilesDir, "ltsync.exe");
        }

        public static IEnumerable<string> Build()
        {
            // Each platform has its own product GUID and upgrade code, so the two packages form
            // separate upgrade families.
            yield return BuildProject(new Guid("AF2BC542-3285-4E4F-A5E7-999A4846C28C"), new Guid("3354897C-F12D-4E36-BD34-267AB3BA950D"), Platform.x86, "LTSync.msi");
            yield return BuildProject(new Guid("ABCC6BC6-4770-42CC-985C-DFA66BEC8B32"), new Guid("3FB73D66-43BC-41A1-B467-6ED179D01B46"), Platform.x64, "LTSync64.msi");
        }

        private static string BuildProject(Guid guid, Guid upgradeCode, Platform platform, string resultingMsi)
        {
            // Installs per machine under Program Files and grants Everyone read and execute on the
            // install folder. It copies the top-level files and the LIB subfolder, and adds
            // desktop and program-menu shortcuts.
            var project = new ManagedProject
            {
                GUID = guid,
                UpgradeCode = upgradeCode,
                Platform = platform,
                Name = "LTSync",
                UI = WUI.WixUI_InstallDir,
                CustomUI = new DialogSequence().On(NativeDialogs.WelcomeDlg, Buttons.Next, new ShowDialog(NativeDialogs.InstallDirDlg)),
                Version = Version,
                InstallScope = InstallScope.perMachine,
                ControlPanelInfo =
                {
                    Manufacturer = "BrasaTor",
                    ProductIcon = Settings.LtSyncIconPath,
                    UrlInfoAbout = "http://www.veexinc.com/",
                    InstallLocation = "[INSTALL_DIR]"
                },
                Dirs = new[]
                {
                    new Dir(new Id("INSTALL_DIR"), @"%ProgramFiles%\BrasaTor\LTSync", new WixEntity[] {
                        new DirPermission("Everyone", GenericPermission.Read | GenericPermission.Execute),
                         new DirFiles(Path.Combine(LTSyncFilesDir, @"*.*")),
                        new Dir("LIB", new DirFiles(Path.Combine(LTSyncFilesDir, @"LIB\*.*")))
                    }),
                    new Dir(@"%Desktop%", new WixEntity[]{new ExeFileShortcut("LTSync", @"[INSTALL_DIR]ltsync.exe", ""){IconFile = Settings.LtSyncIconPath}}),
                    new Dir(@"%ProgramMenu%\BrasaTor", new WixEntity[]{new ExeFileShortcut("LTSync", @"[INSTALL_DIR]ltsync.exe", ""){IconFile = Settings.LtSyncIconPath}}),
                },
                Actions = new WixSharp.Action[]
                {
                    new ElevatedManagedAction("RemoveLogs", Return.check, When.After, Step.RemoveFiles, Condition.BeingRemoved)
                    {
                        // Passes INSTALL_DIR into the elevated action, which cannot read session
                        // properties itself. RemoveLogs runs after RemoveFiles only during
                        // removal, and Return.check fails the uninstall if the action fails.
                        UsesProperties = "INSTALL_DIR=[INSTALL_DIR]"
                    }
                }
            };

            // The relative output path resolves against the current working directory.
            return project.BuildMsi(Path.Combine(@"bin\Release\", resultingMsi));
        }

        public static Version Version { get; }

        public static string ProductVersion { get; }
    }
}

/*
 * Builds the two Windows Installer packages of Fiberizer Desktop, one for x86 and one for x64,
 * from the files gathered in the bundle's FD folder. The static constructor checks that folder and
 * reads the version from fiberizer.exe before any member is used, so a missing or empty folder
 * makes the first use of the class fail. Build yields the path of each MSI, and BuildProject
 * describes one package: the install folder with its files and permissions, a Logs subfolder, two
 * shortcuts and four managed actions. The two packages share all of this except the product and
 * upgrade codes, the platform and the file name.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Installer.Infrastructure;
using WixSharp;
using WixSharp.Controls;

namespace Installer.Msi
{
	public class FiberizerDesktopMsi
	{
		private static readonly string FdFilesDir;
	    public static Version Version { get; private set; }
		public static string ProductVersion { get; private set; }

		static FiberizerDesktopMsi()
		{
			// EnumerateFiles looks only at files directly in FD, not in its subfolders, and throws
			// if the folder itself does not exist.
			FdFilesDir = Path.Combine(Settings.InstallerBundleFolder, "FD");
			if (!Directory.EnumerateFiles(FdFilesDir).Any())
				throw new Exception("No files for Msi provided");

			// Both packages carry this one version, taken from fiberizer.exe in FD.
			Version = FdFilesDir.GetFileVersion("fiberizer.exe");
			ProductVersion = FdFilesDir.GetProductVersion("fiberizer.exe");
		}
		/// <summary>
		/// This is an iterator, so nothing is built until the caller enumerates it. Each step
		/// builds one package, x86 first, and stopping early leaves the x64 package unbuilt.
		/// </summary>
		public static IEnumerable<string> Build()
		{
		    yield return BuildProject(
		        guid: new Guid("4B7D0E2A-3C61-4F0B-9A52-6E1D8C7F2B90"),
		        upgradeCode: new Guid("9E3A51C4-7B28-4D6F-8C15-2A4F6B9D0E73"),
		        platform: Platform.x86,
		        resultingMsi: "FiberizerDesktop.msi");
            yield return BuildProject(
                guid: new Guid("C18F6A3D-5E92-4B07-A4D1-7F30B2C9E856"), 
                upgradeCode: new Guid("2D6B8E15-A743-4C9F-B0E2-58D1F4A7C369"),
                platform: Platform.x64,
                resultingMsi: "FiberizerDesktop64.msi");
		}

		/// <summary>
		/// guid is the product code and upgradeCode is the upgrade code. Each platform has its own
		/// pair, so the x86 and x64 products are separate, and each one upgrades only its own
		/// earlier installs.
		/// </summary>
		private static string BuildProject(Guid guid, Guid upgradeCode, Platform platform, string resultingMsi)
		{
            // The custom sequence sends Next on WelcomeDlg straight to InstallDirDlg, past the
            // license agreement that WixUI_InstallDir shows in between. Everyone may read and run
            // the installed files, but may write only in Logs.
            var project = new ManagedProject
            {
                GUID = guid,
                UpgradeCode = upgradeCode,
                Platform = platform,
                Name = "Fiberizer Desktop",
                UI = WUI.WixUI_InstallDir,
                CustomUI = new DialogSequence()
						.On(NativeDialogs.WelcomeDlg, Buttons.Next, new ShowDialog(NativeDialogs.InstallDirDlg)),
                Version = Version,
                InstallScope = InstallScope.perMachine,
                ControlPanelInfo =
                {
                    Manufacturer = "BrasaTor",
                    ProductIcon = Settings.FdIconPath,
                    UrlInfoAbout = "http://www.vendor.example/",
                    InstallLocation = "[INSTALL_DIR]",
                },

                Dirs = new[]
                {
                    new Dir(new Id("INSTALL_DIR"), @"%ProgramFiles%\BrasaTor\Fiberizer", 
                    new WixEntity[] 
                    { 
                        new DirPermission("Everyone", GenericPermission.Read | GenericPermission.Execute),
                        new DirFiles(Path.Combine(FdFilesDir, "*.*")),
                        new Dir("Logs", new WixEntity[] { new DirPermission("Everyone", GenericPermission.Read | GenericPermission.Write | GenericPermission.Execute) }),
                    }),
                    new Dir(@"%Desktop%", new WixEntity[]
                    {
                        new ExeFileShortcut("Fiberizer Desktop", "[INSTALL_DIR]fiberizer.exe", "")
						{
						    // Both shortcuts reach fiberizer.exe through INSTALL_DIR, the property
						    // that the Id on the install folder defines. The Logs path handed to
						    // the elevated actions is built from the same property.
						    IconFile = Settings.FdIconPath
						}
                    }),
                    new Dir(@"%ProgramMenu%\BrasaTor", new WixEntity[]
                    {
                        new ExeFileShortcut("Fiberizer Desktop", "[INSTALL_DIR]fiberizer.exe", "")
						{
						    IconFile = Settings.FdIconPath
						}
                    }),
                },

                // The HKCU actions run immediately, as the installing user; the logs folder is
                // made and removed with the installer's own rights.
                Actions = new WixSharp.Action[]
                {
                    new ManagedAction("RegisterFileTypeHKCU", Return.check, When.After, Step.InstallFiles, Condition.NOT_Installed),
                    new ElevatedManagedAction("CreateLogsDirectory", Return.check, When.After, Step.InstallFiles, Condition.NOT_Installed)
                    {
                        UsesProperties = "LOGS_DIRECTORY=[INSTALL_DIR]Logs"
                    },
                    new ManagedAction("UnRegisterFileTypeHKCU", Return.check, When.Before, Step.RemoveFiles, Condition.BeingRemoved),
                    new ElevatedManagedAction("RemoveLogsDirectory", Return.check, When.Before, Step.RemoveFiles, Condition.BeingRemoved)
                    {
                        UsesProperties = "LOGS_DIRECTORY=[INSTALL_DIR]Logs"
                    }
                }
			};

		    // The output path is relative to the current working directory, and BuildMsi's return
		    // value is what Build yields.
		    return project.BuildMsi(Path.Combine(@"bin\Release\", resultingMsi));
		}
	}
}

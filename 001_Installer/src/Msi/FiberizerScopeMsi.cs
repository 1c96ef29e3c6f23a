/*
 * Builds x86 and x64 Windows Installer packages of the scope application with WixSharp from the
 * Fiberscope subfolder of Settings.InstallerBundleFolder. The static constructor resolves that
 * folder, fails if it has no top-level files and reads the version from FiberizerScope.exe. Build
 * is an iterator that builds each package only when its output path is requested. The two
 * BuildProject calls share one layout and differ only in GUIDs, platform and file name.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Installer.Infrastructure;
using WixSharp;
using WixSharp.Controls;
using File = WixSharp.File;

namespace Installer.Msi
{
	public class FiberizerScopeMsi
	{
		/// <summary>
		/// Set once in the static constructor; every harvested file comes from here.
		/// </summary>
		private static readonly string ScopeFilesDir;
	    public static Version Version { get; private set; }
		public static string ProductVersion { get; private set; }

		static FiberizerScopeMsi()
		{
			ScopeFilesDir = Path.Combine(Settings.InstallerBundleFolder, "Fiberscope");
			// A missing folder throws from EnumerateFiles, and an empty one throws here; either
			// way the error surfaces as a TypeInitializationException.
			if (!Directory.EnumerateFiles(ScopeFilesDir).Any())
				throw new Exception("No files for Msi provided");

			Version = ScopeFilesDir.GetFileVersion("FiberizerScope.exe");
			ProductVersion = ScopeFilesDir.GetProductVersion("FiberizerScope.exe");
		}
		/// <summary>
		/// Nothing is built until enumeration reaches each yield, so a caller that stops after the
		/// first item gets only the x86 package.
		/// </summary>
		public static IEnumerable<string> Build()
		{
		    yield return BuildProject(
		        guid: new Guid("5C4648D6-B5FC-44B9-8ADF-FFCF212B86A7"),
		        upgradeCode: new Guid("193DCFD7-F353-4446-8817-70C33E553D59"),
		        platform: Platform.x86,
		        resultingMsi: "FiberizerScope.msi");
            yield return BuildProject(
                guid: new Guid("56428B08-FF1A-470A-83E3-AE9AE9C37B9C"), 
                upgradeCode: new Guid("1E88CE01-9FAE-4D85-9028-FF5D2E2F9FCD"),
                platform: Platform.x64,
                resultingMsi: "FiberizerScope64.msi");
		}

		/// <summary>
		/// This package has no custom actions; only Next on the welcome dialog is rerouted,
		/// straight to the install-directory dialog.
		/// </summary>
		private static string BuildProject(Guid guid, Guid upgradeCode, Platform platform, string resultingMsi)
		{
            // Besides the top-level files, only Fonts and etc_gui are harvested, one level deep
            // each, so deeper subfolders under them are not included.
            var project = new ManagedProject
            {
                GUID = guid,
                UpgradeCode = upgradeCode,
                Platform = platform,
                Name = "Fiberizer Scope",
                UI = WUI.WixUI_InstallDir,
                CustomUI = new DialogSequence()
						.On(NativeDialogs.WelcomeDlg, Buttons.Next, new ShowDialog(NativeDialogs.InstallDirDlg)),
                Version = Version,
                InstallScope = InstallScope.perMachine,
                ControlPanelInfo =
                {
                    Manufacturer = "BrasaTor",
                    ProductIcon = Settings.FsIconPath,
                    UrlInfoAbout = "http://www.vendor.example/",
                    InstallLocation = "[INSTALL_DIR]",
                },

                Dirs = new[]
                {
                    new Dir(new Id("INSTALL_DIR"), @"%ProgramFiles%\BrasaTor\Scope", 
                    new WixEntity[] 
                    { 
                        new DirPermission("Everyone", GenericPermission.Read | GenericPermission.Execute),
                        new DirFiles(Path.Combine(ScopeFilesDir, "*.*")),
                        new Dir("Fonts", new WixEntity[] { new DirFiles(Path.Combine(ScopeFilesDir, "Fonts\\*.*")) }),
                        new Dir("etc_gui", new WixEntity[] { new DirFiles(Path.Combine(ScopeFilesDir, "etc_gui\\*.*")) }),

                    }),
                    new Dir(@"%Desktop%", new WixEntity[]
                    {
                        new ExeFileShortcut("Fiberizer Scope", "[INSTALL_DIR]FiberizerScope.exe", "")
						{
						    // Both shortcuts target FiberizerScope.exe in the chosen install
						    // directory and use the same icon as the Control Panel entry.
						    IconFile = Settings.FsIconPath
						}
                    }),
                    new Dir(@"%ProgramMenu%\BrasaTor", new WixEntity[]
                    {
                        new ExeFileShortcut("Fiberizer Scope", "[INSTALL_DIR]FiberizerScope.exe", "")
						{
						    IconFile = Settings.FsIconPath
						}
                    }),
                }
			};

		    // Returns the built MSI path under bin\Release, relative to the working directory.
		    return project.BuildMsi(Path.Combine(@"bin\Release\", resultingMsi));
		}
	}
}

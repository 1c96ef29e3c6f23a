/*
 * Builds x86 and x64 Windows Installer packages of the desktop application with WixSharp,
 * harvesting files from Settings.FiberizerwebWpfBinFolder. The static constructor checks that
 * folder and reads the version from the main executable before any build can run. Build is an
 * iterator: when enumerated, it first rewrites the sample report templates in the bin folder for
 * the requested locale, then copies an empty database to bin\Release\ox.sdf, which both packages
 * embed. It then yields each built MSI path and deletes the database copy once enumeration ends.
 * BuildProject sets up the project, and GetFilesAndFolders with the recursive folder helpers maps
 * the bin folder tree onto the install directory.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Installer.Infrastructure;
using WixSharp;
using WixSharp.Controls;
using File = WixSharp.File;
using Action = WixSharp.Action;
using System;

namespace Installer.Msi
{
	public partial class FiberizerDesktopPlusMsi
	{
		/// <summary>
		/// File version of FiberizerWeb.Wpf.exe, stamped on both packages, so upgrades follow the
		/// executable's version.
		/// </summary>
		public static Version Version { get; private set; }
		public static string ProductVersion { get; private set; }

		static FiberizerDesktopPlusMsi()
		{
			// Only top-level files count, so a folder holding only subfolders also fails; a
			// missing folder makes EnumerateFiles throw, and either error surfaces as a
			// TypeInitializationException on first use of the class.
			if (!Directory.EnumerateFiles(Settings.FiberizerwebWpfBinFolder).Any())
				throw new Exception("No files for Msi provided");

			Version = Settings.FiberizerwebWpfBinFolder.GetFileVersion("FiberizerWeb.Wpf.exe");
			ProductVersion = Settings.FiberizerwebWpfBinFolder.GetProductVersion("FiberizerWeb.Wpf.exe");
		}
		/// <summary>
		/// Nothing runs until the caller enumerates; each MSI is built only when its item is
		/// requested, and the caller must finish or dispose the enumeration for the finally block
		/// to delete ox.sdf.
		/// </summary>
		public static IEnumerable<string> Build(string locale)
		{
		    // This edits the bin folder in place, so it must run before the packages harvest files
		    // from it.
		    PrepareReportTemplatesBasedOnLocale(locale);

		    // Relative to the working directory; GetFilesAndFolders embeds the same
		    // bin\Release\ox.sdf path, so the two must stay in step.
		    var sql = Path.Combine("bin\\Release\\", "ox.sdf");
		    try
		    {
                // Overwrite is on so a copy left by an earlier run does not make this fail.
                System.IO.File.Copy(Path.Combine(Settings.DatabaseFolder, "emptydb_with_sa.sdf"), sql, true);

                yield return BuildProject(
                    guid: new Guid("65A87C39-FB34-4516-A713-BB075E019BEA"),
                    upgradeCode: new Guid("FD10DF53-E847-4A14-B451-D447B6250D80"),
                    platform: Platform.x86,
                    sqlCeFolders: new[] { "x86" },
                    resultingMsi: "FiberizerDesktopPlus.msi");
                // The x64 package ships both the x86 and amd64 SQL CE folders, while the x86
                // package ships only x86.
                yield return BuildProject(
                    guid: new Guid("6F02D914-FEC3-426C-9C66-A33B20D0458E"),
                    upgradeCode: new Guid("F12C4AF1-D899-4D8B-B784-897669F94DF3"),
                    platform: Platform.x64,
                    sqlCeFolders: new[] { "x86", "amd64" },
                    resultingMsi: "FiberizerDesktopPlus64.msi");
		    }
		    finally
		    {
                // The existence filter skips deletion when the copy never happened, for example
                // when the source database was missing.
                foreach (var file in new[] { sql }.Where(System.IO.File.Exists))
		            System.IO.File.Delete(file);
		    }
		}
        
		/// <summary>
		/// For locale "de", files in Samples\LocalizedReportTemplates\de replace same-named files
		/// in Samples\ReportTemplates, then the whole LocalizedReportTemplates tree is deleted. If
		/// the locale folder is missing, the method returns before the try, so the tree is left in
		/// place.
		/// </summary>
		private static void PrepareReportTemplatesBasedOnLocale(string locale)
		{
			Console.WriteLine("Preparing [Samples\\ReportTemplates] based on locale: {0}", locale);
		    var localizedReportTemplates = Path.Combine(Settings.FiberizerwebWpfBinFolder, "Samples", "LocalizedReportTemplates", locale);
		    var reportTemplates = Path.Combine(Settings.FiberizerwebWpfBinFolder, "Samples", "ReportTemplates");
			if (!Directory.Exists(localizedReportTemplates))
			{
				Console.WriteLine("Directory '{0}' does not exist => Skipping", localizedReportTemplates);
				return;
			}
			try
			{
                // This return is inside the try, so for "en" or an empty locale the finally still
                // deletes the localized tree without copying anything.
                if (string.IsNullOrEmpty(locale) || locale.Equals("en", System.StringComparison.InvariantCultureIgnoreCase))
					return;


			    // Only top-level files are copied; subfolders of the locale folder are not.
			    foreach (string file in Directory.GetFiles(localizedReportTemplates))
			    {
			        var destFile = Path.Combine(reportTemplates, Path.GetFileName(file));
			        Console.WriteLine("Copying {0} -> {1}", file, destFile);
			        System.IO.File.Copy(file, destFile, true);
			    }
			}
			finally
			{
                // Deleting this tree means later calls against the same bin folder find no
                // localized templates and skip.
                var directoryToRemove = Path.Combine(Settings.FiberizerwebWpfBinFolder, "Samples", "LocalizedReportTemplates");
                if (Directory.Exists(directoryToRemove))
				{
                    Console.WriteLine("Removing [Samples\\LocalizedReportTemplates]. All reportTemplates should be in [Samples\\ReportTemplates]");
                    Directory.Delete(directoryToRemove, true);
				}
			}
		}

		private static string BuildProject(Guid guid, Guid upgradeCode, Platform platform, string[] sqlCeFolders, string resultingMsi)
		{
			var managedActions = new List<Action>();

            // The locale action is added only when a locale is configured; it runs after
            // InstallFiles on a first install and receives the config file path and the
            // DEFAULT_LOCALE property.
            if (!string.IsNullOrEmpty(Settings.LocaleStr))
            {
                managedActions.Add(
                new ElevatedManagedAction("SetDefaultLocale", Return.check, When.After, Step.InstallFiles, Condition.NOT_Installed)
                {
                    UsesProperties = "CONFIG_FILE=[INSTALL_DIR]FiberizerWeb.Wpf.exe.config, DEFAULT_LOCALE=[DEFAULT_LOCALE]"
                });
            }
			
			// The dialog sequence routes Next on the welcome dialog straight to the
			// install-directory dialog, and Back there returns to welcome.
			var project = new ManagedProject
			{
				GUID = guid,
				UpgradeCode = upgradeCode,
				Platform = platform,
				BackgroundImage = @"Images\Background.bmp",
				BannerImage = @"Images\Banner.bmp",
				Name = "Fiberizer Desktop Plus",
				Description = "Fiberizer Desktop Plus",
				UI = WUI.WixUI_InstallDir,
				CustomUI = new DialogSequence()
						.On(NativeDialogs.WelcomeDlg, Buttons.Next, new ShowDialog(NativeDialogs.InstallDirDlg))
						.On(NativeDialogs.InstallDirDlg, Buttons.Back, new ShowDialog(NativeDialogs.WelcomeDlg)),
				
				Version = Version,
				InstallScope = InstallScope.perMachine,
				ControlPanelInfo =
				{
					Manufacturer = "BrasaTor",
					ProductIcon = Settings.FdPlusIconPath,
                    UrlInfoAbout = "http://www.vendor.example/",
					InstallLocation = "[INSTALL_DIR]",
				},
				
				Dirs = new[]
				{
					new Dir(new Id("INSTALL_DIR"), @"%ProgramFiles%\BrasaTor\Fiberizer Desktop Plus", GetFilesAndFolders(sqlCeFolders)),
					new Dir(@"%Desktop%", new WixEntity[]
					{
						new ExeFileShortcut("Fiberizer Desktop Plus", "[INSTALL_DIR]FiberizerWeb.Wpf.exe", "")
						{
							// The same icon file is used for both shortcuts and the Control Panel
							// entry.
							IconFile = Settings.FdPlusIconPath
						}
					}),
					new Dir(@"%ProgramMenu%\BrasaTor", new WixEntity[]
					{
						new ExeFileShortcut("Fiberizer Desktop Plus", "[INSTALL_DIR]FiberizerWeb.Wpf.exe", "")
						{
							IconFile = Settings.FdPlusIconPath
						}
					}),
				},

				Actions = managedActions
					.Concat(new Action[]
					{
					    new ElevatedManagedAction("CreateLogsFolder", Return.check, When.After, Step.InstallFiles, Condition.NOT_Installed)
					    {
					        // Elevated managed actions run deferred and get installer values only
					        // through UsesProperties. The logs, PreJit and locale actions run
					        // after InstallFiles on a first install, while UnJit and
					        // RemoveTempFiles run before RemoveFiles during removal.
					        UsesProperties = "LOGS_FOLDER=[INSTALL_DIR]Logs"
					    },
						new ElevatedManagedAction("PreJit", Return.check, When.After, Step.InstallFiles, Condition.NOT_Installed)
						{
							UsesProperties = "APP_FILE=[INSTALL_DIR]FiberizerWeb.Wpf.exe"
						},
						new ElevatedManagedAction("UnJit", Return.check, When.Before, Step.RemoveFiles, Condition.BeingRemoved)
						{
							UsesProperties = "APP_FILE=[INSTALL_DIR]FiberizerWeb.Wpf.exe"
						},
						new ElevatedManagedAction("RemovePreviousConfigFile", Return.check, When.Before, Step.RemoveFiles, Condition.NOT_Installed)
						{
							UsesProperties = "CONFIG_FILE=[INSTALL_DIR]FiberizerWeb.Wpf.exe.config"
						},
						new ElevatedManagedAction("RemoveTempFiles", Return.check, When.Before, Step.RemoveFiles, Condition.BeingRemoved)
						{
						    UsesProperties = "INSTALL_DIR=[INSTALL_DIR]"
						}
					}).ToArray()
			};

			// Returns the path of the built MSI, relative to the working directory.
			return project.BuildMsi(Path.Combine(@"bin\Release\", resultingMsi));
		}



		/// <summary>
		/// The install directory grants Everyone read and execute, and the Database subfolder also
		/// grants write. Top-level bin files skip .pdb, .xml and vshost files and the main
		/// executable, which is added separately so that it carries the .sor, .oxlts and .oxscout
		/// associations without being harvested twice.
		/// </summary>
		private static WixEntity[] GetFilesAndFolders(string[] sqlCeFolders)
		{
			return new WixEntity[] { new DirPermission("Everyone", GenericPermission.Read | GenericPermission.Execute) }
				.Concat(
						new WixEntity[]
                        { 
						    new Dir("Database", new WixEntity[] { new DirPermission("Everyone", GenericPermission.Read | GenericPermission.Write | GenericPermission.Execute), new File(@"bin\Release\ox.sdf")}),
                        })
				.Concat(new WixEntity[]
						{
                            new DirFiles(Path.Combine(Settings.FiberizerwebWpfBinFolder, "*.*"), f => !f.EndsWith(".pdb") && !f.EndsWith(".xml") && !f.Contains(".vshost.exe") && Path.GetFileName(f) != "FiberizerWeb.Wpf.exe"),
                        })
				.Concat(new WixEntity[]
						{ 
						    new File(Path.Combine(Settings.FiberizerwebWpfBinFolder, "FiberizerWeb.Wpf.exe"), 
						        new FileAssociation("sor", "application/sor", "open", "\"%1\"" ){Description = "Fiberizer Desktop Plus"},
						        new FileAssociation("oxlts", "application/oxlts", "open", "\"%1\""){Description = "Fiberizer Desktop Plus"}, 
						        new FileAssociation("oxscout", "application/oxscout", "open", "\"%1\""){Description = "Fiberizer Desktop Plus"}),
                            new File(Settings.EfMigrateTool)
                        }
                    )
                .Concat(GetLanguagesAndLibsAndSamplesAndSqlCeFolders(sqlCeFolders))
                .ToArray();
		}

        /// <summary>
        /// The SQL CE folders come first, then a fixed list of language, library, sample and job
        /// folders; each must exist under the bin folder or Directory.GetDirectories throws.
        /// </summary>
        private static IEnumerable<WixEntity> GetLanguagesAndLibsAndSamplesAndSqlCeFolders(string[] sqlCeFolders)
		{
		    return sqlCeFolders.Concat(new[] {"de", "es", "it", "pl", "pt", "pt-BR", "ru", "zh", "Libs", "Samples", "Jobs"})
		        .Select(subDir => GetFoldersRecursively(subDir, Settings.FiberizerwebWpfBinFolder));
		}

        /// <summary>
        /// Each level gets its own files plus one Dir per subfolder, recursing to any depth; for
        /// example, Samples becomes Dir "Samples" holding Samples\*.* and a nested Dir
        /// "ReportTemplates".
        /// </summary>
        private static Dir GetFoldersRecursively(string subDir, string parentFolder)
		{
			var folder = Path.Combine(parentFolder, subDir);
			return new Dir(GetDirectoryName(folder),
				new WixEntity[] { new DirFiles(Path.Combine(folder, "*.*")) }
					.Concat(Directory.GetDirectories(folder).Select(subFolder => GetFoldersRecursively(GetDirectoryName(subFolder), folder)))
					.ToArray());
		}

        /// <summary>
        /// Returns the text after the last slash or backslash: "C:\bin\Samples" gives "Samples". A
        /// path with no separator comes back whole, because the index is -1 and Remove(0, 0)
        /// removes nothing, and a trailing separator gives an empty string.
        /// </summary>
        private static string GetDirectoryName(string directoryFullPath)
		{
			var lastSlashPosition = directoryFullPath.LastIndexOfAny(new[] { '\\', '/' });
			return directoryFullPath.Remove(0, lastSlashPosition + 1);
		}
	}
}

/*
 * Builds the installer packages first, then the bootstrapper executables, from a comma-separated
 * list of build tasks read from settings. Main parses that list and runs the MSI builder for each
 * selected product. It stores the returned MSI paths in static fields and optionally signs them.
 * Each selected bundle is then assembled: the chain methods wrap the stored paths in MsiPackage
 * items through a shared cache, and two WixSourceGenerated handlers add a .NET 4.5 prerequisite
 * fragment and the managed UI payload files to the generated WiX source. The MSI fields must be
 * filled before the bundle methods run, because the chain methods index them directly.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Resources;
using System.Xml.Linq;
using Microsoft.Deployment.WindowsInstaller;
using WixSharp;
using WixSharp.Bootstrapper;
using Configuration = System.Configuration.Configuration;
using Directory = System.IO.Directory;
using File = System.IO.File;
using Path = System.IO.Path;
using Installer.Msi;
using InstallerUI.Infrastructure;

namespace Installer
{
    /// <summary>
    /// Static entry point for the build; all of its state lives in static fields that Main fills
    /// once per run.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Maps a package key (a fixed name or an MSI path) to the chain item created for it.
        /// Bundles built in the same run that list the same package therefore get the same
        /// ChainItem object; the .NET group reference, for example, appears in every bundle but is
        /// created once.
        /// </summary>
        private static readonly Dictionary<string, ChainItem> MsiCache = new Dictionary<string, ChainItem>();

        /// <summary>
        /// This field and the six below hold the output paths of one MSI build each. Main fills a
        /// field only when its build task is selected and otherwise leaves it null. The chain
        /// methods pair index 0 with the NOT VersionNT64 condition and index 1 with VersionNT64, so
        /// the builder's output order decides which file installs on which Windows architecture.
        /// </summary>
        private static string[] _ltSyncMsi;
        private static string[] _fiberizerScopeMsi;
        private static string[] _fiberizerDesktopMsi;
        private static string[] _fiberizerDesktopPlusMsi;
        private static string[] _sorseMsi;
        private static string[] _opxBoxUsbDriverMsi;
        private static string[] _fxXxxDriverMsi;
 
        static void Main()
        {   
            // Appends a light.exe switch that suppresses the ICE57 validation for everything
            // linked afterwards, so it has to run before any Build call.
            Compiler.LightOptions += " -sice:ICE57";

            var msiList = new List<string[]>();

            // Task names are trimmed and compared case-insensitively; an unknown token selects
            // nothing, and an empty setting gives a run that builds and signs nothing.
            var buildTasks = GetBuildTasks(Settings.BuildTasksStr);
            if (buildTasks.Sorse)
            {
                _sorseMsi = SorseMsi.Build().ToArray();
                msiList.Add(_sorseMsi);
            }
            if (buildTasks.FiberizerDesktop)
            {
                // The driver MSI is built under the same task as the product because that
                // product's bundle chains both, and OpxBoxUsbDriver reads this field.
                _opxBoxUsbDriverMsi = OpxBoxUsbDriverMsi.Build().ToArray();
                msiList.Add(_opxBoxUsbDriverMsi);
                _fiberizerDesktopMsi = FiberizerDesktopMsi.Build().ToArray();
                msiList.Add(_fiberizerDesktopMsi);
            }
            if (buildTasks.FiberizerDesktopPlus)
            {
                // Only this MSI builder receives the locale, which may be empty.
                _fiberizerDesktopPlusMsi = FiberizerDesktopPlusMsi.Build(Settings.LocaleStr).ToArray();
                msiList.Add(_fiberizerDesktopPlusMsi);
            }
            if (buildTasks.LtSync)
            {
                // Built under the same task as the product MSI because its bundle chains this
                // driver through FxXxxUsbDriver, which indexes the field.
                _fxXxxDriverMsi = FxXxxDriverMsi.Build().ToArray();
                msiList.Add(_fxXxxDriverMsi);
                _ltSyncMsi = LTSyncMsi.Build().ToArray();
                msiList.Add(_ltSyncMsi);
            }
            if (buildTasks.Fiberscope)
            {
                _fiberizerScopeMsi = FiberizerScopeMsi.Build().ToArray();
                msiList.Add(_fiberizerScopeMsi);
            }

            // The UI settings file is written next to the other outputs before any bundle is
            // built; InjectPayloads adds UISettings.FileName as a payload under the same
            // condition, so the file must already exist by then.
            if (!string.IsNullOrEmpty(Settings.LocaleStr))
            {
                var uiSettings = new UISettings
                                      {
                                          Locale = Settings.LocaleStr
                                      };
                uiSettings.SaveToFolder(@"bin\Release\");
            }

            // A missing or empty Sign setting means sign. Otherwise bool.Parse accepts only "true"
            // or "false" in any letter case; a value such as "yes" throws here, before anything is
            // signed.
            var signFiles = string.IsNullOrEmpty(Settings.SignStr) || bool.Parse(Settings.SignStr);

            // Flattens the per-product path arrays so that every MSI produced in this run is
            // signed, in the order the products were built.
            var allMsi = from list in msiList from msi in list select msi;
            foreach (var msi in allMsi)
            {
                if (signFiles) BrasatorSigner.SignMsi(msi);
            }

            // PrepareBundles is lazy, and ToList forces every selected bundle to be built before
            // the first one is signed. The MSIs were signed above, before the bundles are built
            // from them.
            foreach (var bundle in PrepareBundles(buildTasks).ToList())
            {
                if (signFiles) BrasatorSigner.SignBundle(bundle);

            }
        }

        /// <summary>
        /// Yields the output path of each selected bundle and builds it only when the enumerator
        /// reaches it. The order matches the MSI build order in Main.
        /// </summary>
        private static IEnumerable<string> PrepareBundles(BuildTasks build)
        {
            if (build.Sorse)
            {
                yield return BuildSorseBundle();
            }
            if (build.FiberizerDesktop)
            {
                yield return BuildFiberizerDesktopBundle();
            }
            if (build.FiberizerDesktopPlus)
            {
                yield return BuildFiberizerDesktopPlusBundle();
            }
            if (build.LtSync)
            {
                yield return BuildLtSyncBundle();
            }
            if (build.Fiberscope)
            {
                yield return BuildFiberizerScopeBundle();
            }
        }

        /// <summary>
        /// Turns the task string into flags by exact token match after trimming and lowercasing.
        /// For "Sorse, FD+" the list is ["sorse", "fd+"], which sets Sorse and FiberizerDesktopPlus
        /// but not FiberizerDesktop, because "fd" must appear as its own token. A null string
        /// throws on Split, and a duplicate token just sets the same flag again.
        /// </summary>
        private static BuildTasks GetBuildTasks(string buildTasksStr)
        {
            var buildTasks = new BuildTasks();
            var buildTasksList = buildTasksStr.Split(',').Select(x => x.Trim().ToLowerInvariant()).ToList();
            if (buildTasksList.Contains("sorse"))
            {
                buildTasks.Sorse = true;
            }
            if (buildTasksList.Contains("fd+"))
            {
                buildTasks.FiberizerDesktopPlus = true;
            }
            if (buildTasksList.Contains("fd"))
            {
                buildTasks.FiberizerDesktop = true;
            }
            if (buildTasksList.Contains("ltsync"))
            {
                buildTasks.LtSync = true;
            }
            if (buildTasksList.Contains("fiberscope"))
            {
                buildTasks.Fiberscope = true;
            }
            return buildTasks;
        }

        /// <summary>
        /// Chains the .NET prerequisite group and then the product's 32-bit and 64-bit MSIs, one of
        /// which is picked at install time by its InstallCondition. The file name carries
        /// ProductVersion and then the locale; version 1.2.3 with locale "de" ends in _1.2.3.de.exe
        /// under bin\Release\.
        /// </summary>
        private static string BuildFiberizerDesktopPlusBundle()
        {
            // The chain groups are flattened in list order, so the .NET package group comes before
            // the product packages and installs first.
            var project =
                new Bundle("Fiberizer Desktop Plus",
                           new IEnumerable<ChainItem>[]
                               {
                                   DotNet45(), 
                                   FiberizerDesktopPlus()
                               }.SelectMany(listOfModules => listOfModules).ToArray());

            // The upgrade code ties successive builds of this bundle together, so a newer build
            // with the same code is treated as an upgrade of an installed older one; each bundle
            // method uses its own fixed code.
            project.UpgradeCode = new Guid("2C563EE5-7D99-456A-A64F-8925DF23F05E");
            project.Name = "Fiberizer Desktop Plus";
            // Taken from the MSI builder, so the bundle version follows the product MSI built
            // earlier in Main.
            project.Version = FiberizerDesktopPlusMsi.Version;
            project.Manufacturer = "BrasaTor";
            project.IconFile = Settings.FdPlusIconPath;
            project.AboutUrl = "http://www.vendor.example/";

            // Selects a managed bootstrapper UI; InjectDotNet45Full registers the .NET package as
            // that UI's prerequisite, and InjectPayloads ships the UI's assemblies.
            project.Application = new ManagedBootstrapperApplication("%this%");

            project.SplashScreenSource = @"Images\BrasaTor_banner.bmp";
            // Hides the Modify option of the installed bundle, leaving repair and uninstall.
            project.DisableModify = "yes";

            // Initialize must run before Build because it attaches the handlers that edit the
            // generated WiX source during Build; the returned path is what Main signs.
            return Initialize(project).Build(Path.Combine(@"bin\Release\", string.Format("FiberizerDesktopPlus_{0}.{1}.exe",
                                                                                         FiberizerDesktopPlusMsi.ProductVersion, Settings.LocaleStr)));
        }

        /// <summary>
        /// Same layout as the other bundles, with the trace report merge-module MSI ahead of the
        /// product and both driver MSIs after it. It needs Main to have built the driver and
        /// product MSIs under the same task.
        /// </summary>
        private static string BuildFiberizerDesktopBundle()
        {
            var project =
                new Bundle("Fiberizer Desktop",
                           new IEnumerable<ChainItem>[]
                               {
                                   DotNet45(), 
                                   TraceReportMergeModules(), 
                                   FiberizerDesktop(),
                                   OpxBoxUsbDriver()
                               }.SelectMany(listOfModules => listOfModules).ToArray());

            project.UpgradeCode = new Guid("0A8D4C0A-6C54-4FC8-AA71-A140640B8551");
            project.Name = "Fiberizer Desktop";
            project.Version = FiberizerDesktopMsi.Version;
            project.Manufacturer = "BrasaTor";
            project.IconFile = Settings.FdIconPath;
            project.AboutUrl = "http://www.vendor.example/";

            project.Application = new ManagedBootstrapperApplication("%this%");

            project.SplashScreenSource = @"Images\BrasaTor_banner.bmp";
            project.DisableModify = "yes";

            return Initialize(project).Build(Path.Combine(@"bin\Release\", string.Format("FiberizerDesktop_{0}.exe",
                                                                                         FiberizerDesktopMsi.ProductVersion)));
        }

        /// <summary>
        /// Chains the same trace report merge-module MSI as the desktop bundle; when both bundles
        /// are built in one run, GetOrCreate hands both the same MsiPackage object.
        /// </summary>
        private static string BuildFiberizerScopeBundle()
        {
            var project =
                new Bundle("Fiberizer Scope",
                           new IEnumerable<ChainItem>[]
                               {
                                   DotNet45(), 
                                   TraceReportMergeModules(), 
                                   FiberizerScope()
                               }.SelectMany(listOfModules => listOfModules).ToArray());

            project.UpgradeCode = new Guid("0D38E198-F028-44D5-8D66-2BD0597BD6A2");
            project.Name = "Fiberizer Scope";
            project.Version = FiberizerScopeMsi.Version;
            project.Manufacturer = "BrasaTor";
            project.IconFile = Settings.FsIconPath;
            project.AboutUrl = "http://www.vendor.example/";

            project.Application = new ManagedBootstrapperApplication("%this%");

            project.SplashScreenSource = @"Images\BrasaTor_banner.bmp";
            project.DisableModify = "yes";

            return Initialize(project).Build(Path.Combine(@"bin\Release\", string.Format("FiberizerScope_{0}.exe",
                                                                                         FiberizerScopeMsi.ProductVersion)));
        }

        /// <summary>
        /// Chains the product MSIs before the driver MSIs, the reverse of the order in which Main
        /// built them.
        /// </summary>
        private static string BuildLtSyncBundle()
        {
            var project =
                new Bundle("LTSync",
                           new IEnumerable<ChainItem>[]
                               {
                                   DotNet45(), 
                                   LtSync(),
                                   FxXxxUsbDriver()
                               }.SelectMany(listOfModules => listOfModules).ToArray());

            project.UpgradeCode = new Guid("B3914753-A295-4EE9-AD17-9BCB1AF6CE8F");
            project.Name = "LTSync";
            project.Version = LTSyncMsi.Version;
            project.Manufacturer = "BrasaTor";
            project.IconFile = Settings.LtSyncIconPath;
            project.AboutUrl = "http://www.vendor.example/";

            project.Application = new ManagedBootstrapperApplication("%this%");

            project.SplashScreenSource = @"Images\BrasaTor_banner.bmp";
            project.DisableModify = "yes";

            return Initialize(project).Build(Path.Combine(@"bin\Release\", string.Format("LTSync_{0}.exe",
                                                                                         LTSyncMsi.ProductVersion)));
        }

        /// <summary>
        /// Adds two merge-module MSIs from the bundle folder ahead of the product MSIs; only the
        /// second of them is limited to 64-bit Windows.
        /// </summary>
        private static string BuildSorseBundle()
        {
            var project =
                new Bundle("SOR Shell Extension",
                           new IEnumerable<ChainItem>[]
                               {
                                   DotNet45(), 
                                   SorseMergeModules(), 
                                   Sorse()
                               }.SelectMany(listOfModules => listOfModules).ToArray());

            project.UpgradeCode = new Guid("C0314456-55FE-4C8C-9CD7-657DAF62CFAC");
            project.Name = "SOR Shell Extension";
            project.Version = SorseMsi.Version;
            project.Manufacturer = "BrasaTor";
            project.IconFile = Settings.TraceOpxIconPath;
            project.AboutUrl = "http://www.vendor.example/";

            project.Application = new ManagedBootstrapperApplication("%this%");

            project.SplashScreenSource = @"Images\BrasaTor_banner.bmp";
            project.DisableModify = "yes";

            return Initialize(project).Build(Path.Combine(@"bin\Release\", string.Format("Sorse_{0}.exe",
                                                                                         SorseMsi.ProductVersion)));
        }

        /// <summary>
        /// Attaches the util extension and the two source hooks; both handlers run on the generated
        /// XDocument in the order they were subscribed, each adding its own elements.
        /// </summary>
        private static Bundle Initialize(Bundle bundle)
        {
            // Needed because InjectDotNet45Full emits RegistrySearch elements from the util
            // extension namespace.
            bundle.IncludeWixExtension(WixExtension.Util);
            bundle.WixSourceGenerated += InjectDotNet45Full;
            bundle.WixSourceGenerated += InjectPayloads;

            return bundle;
        }

        /// <summary>
        /// The factory runs only on the first request for a key. Later calls, even from a different
        /// bundle, return that first object, so property values in a later factory for the same key
        /// are never applied.
        /// </summary>
        private static ChainItem GetOrCreate(string key, Func<ChainItem> create)
        {
            ChainItem value;

            if (MsiCache.TryGetValue(key, out value))
                return value;

            value = create();
            MsiCache.Add(key, value);

            return value;
        }

        /// <summary>
        /// Refers to the package group id that InjectDotNet45Full defines; the two id strings must
        /// match for the reference to resolve when the bundle is linked.
        /// </summary>
        static IEnumerable<ChainItem> DotNet45()
        {
            yield return GetOrCreate("Netfx45FullP", () => new PackageGroupRef("Netfx45FullP"));
        }

        static IEnumerable<ChainItem> TraceReportMergeModules()
        {
            // The cache key is the bare file name, so the cached item keeps the path built from
            // InstallerBundleFolder on first use.
            yield return GetOrCreate("TraceReport_MergeModules_x86.msi", () => new MsiPackage(Path.Combine(Settings.InstallerBundleFolder, "TraceReport_MergeModules_x86.msi")));
        }

        static IEnumerable<ChainItem> SorseMergeModules()
        {
            yield return GetOrCreate("Sorse_MergeModules.msi", () => new MsiPackage(Path.Combine(Settings.InstallerBundleFolder, "Sorse_MergeModules.msi")));
            // Installs only where the VersionNT64 variable is set, that is on 64-bit Windows; the
            // first merge-module MSI has no condition and installs on both architectures.
            yield return GetOrCreate("Sorse_MergeModules64.msi",() => new MsiPackage(Path.Combine(Settings.InstallerBundleFolder, "Sorse_MergeModules64.msi")){InstallCondition = "VersionNT64"});
        }

        /// <summary>
        /// Exactly one MSI of the pair installs on a given machine, because the two conditions are
        /// complements. MsiProperties sets INSTALL_DIR to a subfolder of a bundle variable and
        /// DEFAULT_LOCALE from SETUP_LOCALE; the bracketed names are filled in at install time.
        /// This method throws if the field was never filled.
        /// </summary>
        static IEnumerable<ChainItem> FiberizerDesktopPlus()
        {
            yield return GetOrCreate(
                _fiberizerDesktopPlusMsi[0],
                () =>
                    new MsiPackage(_fiberizerDesktopPlusMsi[0])
                        {
                            InstallCondition = "NOT VersionNT64",
                            MsiProperties = "INSTALL_DIR=[BrasaTorInstallationDirectory]\\Fiberizer Desktop Plus;DEFAULT_LOCALE=[SETUP_LOCALE]",
                            Description = "post processing of the results"
                        });

            yield return GetOrCreate(
                _fiberizerDesktopPlusMsi[1],
                () =>
                    new MsiPackage(_fiberizerDesktopPlusMsi[1])
                        {
                            InstallCondition = "VersionNT64",
                            MsiProperties = "INSTALL_DIR=[BrasaTorInstallationDirectory]\\Fiberizer Desktop Plus;DEFAULT_LOCALE=[SETUP_LOCALE]",
                            Description = "post processing of the results"
                        });
        }

        /// <summary>
        /// Same pair pattern; the keys are the MSI paths, so a repeated call in the same run
        /// returns the cached packages.
        /// </summary>
        static IEnumerable<ChainItem> FiberizerDesktop()
        {
            yield return GetOrCreate(
                _fiberizerDesktopMsi[0],
                () =>
                    new MsiPackage(_fiberizerDesktopMsi[0])
                        {
                            InstallCondition = "NOT VersionNT64",
                            MsiProperties = "INSTALL_DIR=[BrasaTorInstallationDirectory]\\Fiberizer",
                            Description = "OTDR remote control"
                        });

            yield return GetOrCreate(
                _fiberizerDesktopMsi[1],
                () =>
                    new MsiPackage(_fiberizerDesktopMsi[1])
                        {
                            InstallCondition = "VersionNT64",
                            MsiProperties = "INSTALL_DIR=[BrasaTorInstallationDirectory]\\Fiberizer",
                            Description = "OTDR remote control"
                        });
        }

        /// <summary>
        /// Same pair pattern, each MSI installing under its own subfolder of the shared bundle
        /// directory variable.
        /// </summary>
        static IEnumerable<ChainItem> FiberizerScope()
        {
            yield return GetOrCreate(
                _fiberizerScopeMsi[0],
                () =>
                    new MsiPackage(_fiberizerScopeMsi[0])
                        {
                            InstallCondition = "NOT VersionNT64",
                            MsiProperties = "INSTALL_DIR=[BrasaTorInstallationDirectory]\\Scope",
                            Description = "Fiberscope remote control"
                        });

            yield return GetOrCreate(
                _fiberizerScopeMsi[1],
                () =>
                    new MsiPackage(_fiberizerScopeMsi[1])
                        {
                            InstallCondition = "VersionNT64",
                            MsiProperties = "INSTALL_DIR=[BrasaTorInstallationDirectory]\\Scope",
                            Description = "Fiberscope remote control"
                        });
        }

        /// <summary>
        /// This pair sets no Description, unlike the product packages that have one.
        /// </summary>
        static IEnumerable<ChainItem> Sorse()
        {
            yield return GetOrCreate(
                _sorseMsi[0],
                () =>
                    new MsiPackage(_sorseMsi[0])
                        {
                            InstallCondition = "NOT VersionNT64",
                            MsiProperties = "INSTALL_DIR=[BrasaTorInstallationDirectory]\\SOR Shell Extension"
                        });

            yield return GetOrCreate(
                _sorseMsi[1],
                () =>
                    new MsiPackage(_sorseMsi[1])
                        {
                            InstallCondition = "VersionNT64",
                            MsiProperties = "INSTALL_DIR=[BrasaTorInstallationDirectory]\\SOR Shell Extension"
                        });
        }

        /// <summary>
        /// Same pair pattern; the packages are keyed by path, as in the other product methods.
        /// </summary>
        static IEnumerable<ChainItem> LtSync()
        {
            yield return GetOrCreate(
                _ltSyncMsi[0],
                () =>
                    new MsiPackage(_ltSyncMsi[0])
                        {
                            InstallCondition = "NOT VersionNT64",
                            MsiProperties = "INSTALL_DIR=[BrasaTorInstallationDirectory]\\LTSync",
                            Description = "OPM/OLTS remote control"
                        });

            yield return GetOrCreate(
                _ltSyncMsi[1],
                () =>
                    new MsiPackage(_ltSyncMsi[1])
                        {
                            InstallCondition = "VersionNT64",
                            MsiProperties = "INSTALL_DIR=[BrasaTorInstallationDirectory]\\LTSync",
                            Description = "OPM/OLTS remote control"
                        });
        }

        /// <summary>
        /// Driver MSIs follow the same 32-bit and 64-bit pairing and set only INSTALL_DIR.
        /// </summary>
        static IEnumerable<ChainItem> OpxBoxUsbDriver()
        {
            yield return GetOrCreate(
                _opxBoxUsbDriverMsi[0],
                () =>
                    new MsiPackage(_opxBoxUsbDriverMsi[0])
                        {
                            InstallCondition = "NOT VersionNT64",
                            MsiProperties = "INSTALL_DIR=[BrasaTorInstallationDirectory]\\OPX BOX USB driver"
                        });

            yield return GetOrCreate(
                _opxBoxUsbDriverMsi[1],
                () =>
                    new MsiPackage(_opxBoxUsbDriverMsi[1])
                        {
                            InstallCondition = "VersionNT64",
                            MsiProperties = "INSTALL_DIR=[BrasaTorInstallationDirectory]\\OPX BOX USB driver"
                        });
        }

        /// <summary>
        /// Same driver pattern. It indexes a field that Main fills only under the same task that
        /// builds the bundle calling this method.
        /// </summary>
        static IEnumerable<ChainItem> FxXxxUsbDriver()
        {
            yield return GetOrCreate(
                _fxXxxDriverMsi[0],
                () =>
                    new MsiPackage(_fxXxxDriverMsi[0])
                    {
                        InstallCondition = "NOT VersionNT64",
                        MsiProperties = "INSTALL_DIR=[BrasaTorInstallationDirectory]\\FX-XXX USB driver"
                    });

            yield return GetOrCreate(
                _fxXxxDriverMsi[1],
                () =>
                    new MsiPackage(_fxXxxDriverMsi[1])
                    {
                        InstallCondition = "VersionNT64",
                        MsiProperties = "INSTALL_DIR=[BrasaTorInstallationDirectory]\\FX-XXX USB driver"
                    });
        }

        /// <summary>
        /// Adds a Fragment to the generated source that defines the .NET 4.5 package group and the
        /// registry searches its conditions read. Through the WixMbaPrereqPackageId variable, it
        /// also names that group as the managed UI's prerequisite.
        /// </summary>
        private static void InjectDotNet45Full(XDocument document)
        {
            Console.WriteLine("injecting DotNet45Full");

            // Only the RegistrySearch elements use this namespace, which belongs to the util
            // extension registered in Initialize.
            XNamespace ns = "http://schemas.microsoft.com/wix/UtilExtension";
            // Both searches read the same key and value, the second with Win64 so it reads the
            // 64-bit registry view, and their variables feed the conditions below.
            // InstallCondition allows install only on Windows 6.0 or later when neither view
            // already reports the required version. InstallCommand /q runs the setup quietly, and
            // SourceFile points into InstallerBundleFolder.
            var fragmentElement = new XElement("Fragment",
                                               XElement.Parse(
                                                   "<WixVariable Id=\"WixMbaPrereqPackageId\" Value=\"Netfx45FullP\" />"),
                                               XElement.Parse(
                                                   "<WixVariable Id = \"WixMbaPrereqLicenseUrl\" Value = \"http://go.microsoft.com/fwlink/?LinkID=188993\" />"),
                                               new XElement(ns + "RegistrySearch").AddAttributes(new Dictionary
                                                                                                     <string,
                                                                                                      string>
                                                                                                     {
                                                                                                         {"Root", "HKLM"},
                                                                                                         {
                                                                                                             "Key",
                                                                                                             @"SOFTWARE\Microsoft\Net Framework Setup\NDP\v4\Full"
                                                                                                             },
                                                                                                         {
                                                                                                             "Value",
                                                                                                             "Version"
                                                                                                             },
                                                                                                         {
                                                                                                             "Variable",
                                                                                                             "Netfx4FullVersion"
                                                                                                             }
                                                                                                     }),
                                               new XElement(ns + "RegistrySearch").AddAttributes(new Dictionary
                                                                                                     <string,
                                                                                                      string>
                                                                                                     {
                                                                                                         {"Root", "HKLM"},
                                                                                                         {
                                                                                                             "Key",
                                                                                                             @"SOFTWARE\Microsoft\Net Framework Setup\NDP\v4\Full"
                                                                                                             },
                                                                                                         {
                                                                                                             "Value",
                                                                                                             "Version"
                                                                                                             },
                                                                                                         {"Variable", "Netfx4x64FullVersion"},
                                                                                                         {"Win64", "yes"},
                                                                                                     }),
                                               XElement.Parse(
                                                   "<PackageGroup Id = \"Netfx45FullP\" >\r\n" +
                                                   "            <ExePackage Id = \"Netfx45FullP\" \r\n" +
                                                   "                        Cache = \"no\" \r\n" +
                                                   "                        Compressed = \"yes\" \r\n" +
                                                   "                        PerMachine = \"yes\" \r\n" +
                                                   "                        Permanent = \"yes\" \r\n" +
                                                   "                        Vital = \"yes\"\r\n" +
                                                   "                        InstallCommand = \"/q\"\r\n" +
                                                   "                        DetectCondition=\"(Netfx4FullVersion >= v4.5.50709) AND (NOT VersionNT64 OR (Netfx4x64FullVersion >= v4.5.50709))\"\r\n" +
                                                   "                        InstallCondition=\"(VersionNT >= v6.0 OR VersionNT64 >= v6.0) AND (NOT (Netfx4FullVersion >= v4.5.50709 OR Netfx4x64FullVersion >= v4.5.50709))\"\r\n" +
                                                   "                        SourceFile = \"" + Path.Combine(Settings.InstallerBundleFolder, "dotNetFx45_Full_x86_x64.exe") +
                                                   "\" />\r\n" +
                                                   "        </PackageGroup>"));

            // DetectCondition counts .NET as present when the version is 4.5.50709 or later, and
            // on 64-bit Windows both views must report it. Permanent="yes" keeps
            // .NET installed when the bundle is removed.
            document.Root.Add(fragmentElement);
        }

        /// <summary>
        /// Adds Payload elements under the BootstrapperApplicationRef element, so that the managed
        /// UI assemblies, language libraries and optional files are carried inside the bundle. The
        /// handler runs once per bundle build, so the file copy and the directory scan repeat for
        /// each selected bundle.
        /// </summary>
        private static void InjectPayloads(XDocument document)
        {
            Console.WriteLine("injecting payloads");
            // Select is the WixSharp path helper; the Payload elements are added to the element it
            // returns.
            var bundle = document.Root.Select("Bundle/BootstrapperApplicationRef");

            // Lazily enumerated, so the listing happens when the loop runs; it picks up every
            // Languages*.dll in bin\Release\ and its subfolders.
            var languageLibraries = Directory.EnumerateFiles(@"bin\Release\", "Languages*.dll", SearchOption.AllDirectories);

            // Recomputed from settings because the handler receives only the document; the flags
            // come from the same setting that Main parsed.
            var buildTasks = GetBuildTasks(Settings.BuildTasksStr);
            //Add MFC Security Update
            if (buildTasks.FiberizerDesktop || buildTasks.Fiberscope)
            {
                // The source name comes from an app setting whose key is the zip's own file name;
                // a missing setting makes Path.Combine throw. Overwrite is on, so later bundle
                // builds replace the copy.
                File.Copy(
                    Path.Combine(Settings.InstallerBundleFolder,
                                 ConfigurationManager.AppSettings[@"msVs2008Sp1MfcSecurityUpdate.zip"]),
                    Path.Combine(@"bin\Release\", "msVs2008Sp1MfcSecurityUpdate.zip"), true);
            }
            // Names are relative to bin\Release\ until the prefix is added below.
            var additionalFiles = new List<string>
                                      {
                                          "InstallerUI.dll",
                                          "Newtonsoft.Json.dll",
                                          "WixSharp.dll"
                                      };

            // The zip copied above and the zip library ship only with these two products.
            if (buildTasks.FiberizerDesktop || buildTasks.Fiberscope)
            {
                additionalFiles.Add("ICSharpCode.SharpZipLib.dll");
                additionalFiles.Add("msVs2008Sp1MfcSecurityUpdate.zip");
            }

            // Same condition under which Main wrote the UI settings file.
            if (!string.IsNullOrEmpty(Settings.LocaleStr))
                additionalFiles.Add(UISettings.FileName);

            // Gives every entry the bin\Release\ prefix, which the loop strips again to get the
            // relative name.
            additionalFiles = additionalFiles.Select(f => Path.Combine(@"bin\Release\", f)).ToList();

            foreach (var file in languageLibraries.Concat(additionalFiles))
            {
                var attributes = new Dictionary<string, string>();
                
                //if it's not in the root of the folder include its relative name
                var fileName = file.Remove(0, @"bin\Release\".Length);
                // bin\Release\de\Languages.de.dll becomes de\Languages.de.dll, which contains a
                // separator, so Name keeps the subfolder; bin\Release\WixSharp.dll becomes
                // WixSharp.dll and gets no Name. The Remove relies on every path starting with
                // bin\Release\, which holds for both sources here.
                if (fileName.Contains('\\') || fileName.Contains('/'))
                    attributes["Name"] = fileName;

                attributes["SourceFile"] = file;

                // AddAttributes is a WixSharp extension that sets each dictionary entry as an
                // attribute of the new element.
                bundle.Add(new XElement("Payload").AddAttributes(attributes));
            }
        }
    }
}

/*
 * Reads installer settings from the application's appSettings once, in a static constructor that
 * runs before any static member is first used. Every folder and icon path is built from the
 * installerFolder value. The other values are kept as raw strings, and Version mirrors the version
 * of the running assembly.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace Installer
{
    public static class Settings
    {
        public static Version Version { get; private set; }

        private const string Configuration = "Release";
        /// <summary>
        /// Evaluates at compile time to bin\Release\ with a trailing separator, so a file name can
        /// be appended directly.
        /// </summary>
        public const string BinFolderSuffix = "bin\\" + Configuration + "\\";
        public static readonly string InstallerFolder;
        public static readonly string InstallerBundleFolder;
        public static readonly string FiberizerwebWpfBinFolder;
        public static readonly string DatabaseFolder;
        public static readonly string FdIconPath;
        public static readonly string FdPlusIconPath;
        public static readonly string FsIconPath;
        public static readonly string LtSyncIconPath;
        public static readonly string BrasatorIconPath;
        public static readonly string TraceOpxIconPath;
        public static readonly string CertificatePfx;
        public static readonly string BuildTasksStr;
        public static readonly string LocaleStr;
        public static readonly string SignStr;

        /// <summary>
        /// A relative path, resolved against the current working directory when it is used.
        /// </summary>
        public const string EfMigrateTool = @"..\packages\EntityFramework.6.1.1\tools\migrate.exe";
        public const string Manufacturer = "BrasaTor";
        public const string UrlInfoAbout = "http://www.instrument-vendor.example/";

        static Settings()
        {
            // If installerFolder is missing, AppSettings returns null and the Path.Combine below
            // throws. The first access to Settings then fails with a TypeInitializationException.
            InstallerFolder             = ConfigurationManager.AppSettings["installerFolder"];
            InstallerBundleFolder       = Path.Combine(InstallerFolder, @"bundle");
            // For installerFolder C:\inst, this gives C:\inst\bundle\FD+.
            FiberizerwebWpfBinFolder    = Path.Combine(InstallerBundleFolder, @"FD+");
            DatabaseFolder              = Path.Combine(InstallerFolder, @"database");
            FdIconPath                  = Path.Combine(InstallerFolder, "other", "FD.ico");
            FdPlusIconPath              = Path.Combine(InstallerFolder, "other", "FD-plus.ico");
            FsIconPath                  = Path.Combine(InstallerFolder, "other", "FS.ico");
            LtSyncIconPath              = Path.Combine(InstallerFolder, "other", "LTSync.ico");
            BrasatorIconPath                = Path.Combine(InstallerFolder, "other", "brasator.ico");
            TraceOpxIconPath            = Path.Combine(InstallerFolder, "other", "trace-opx.ico");
            CertificatePfx              = Path.Combine(InstallerFolder, "certificates", "brasator.pfx");
            // These three values stay null when their keys are absent, and nothing here parses
            // them.
            BuildTasksStr               = ConfigurationManager.AppSettings["buildTasks"];
            LocaleStr                   = ConfigurationManager.AppSettings["locale"];
            SignStr                     = ConfigurationManager.AppSettings["sign"];

            // The version comes from the executing assembly's full name, so it matches the version
            // that assembly was built with.
            AssemblyName assemblyName   = new AssemblyName(Assembly.GetExecutingAssembly().FullName);
            Version assemblyNameVersion = assemblyName.Version;

            Version = new Version(assemblyNameVersion.Major, assemblyNameVersion.Minor, assemblyNameVersion.Build, assemblyNameVersion.Revision);
        }
    }
}

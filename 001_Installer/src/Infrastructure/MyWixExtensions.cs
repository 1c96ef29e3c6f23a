/*
 * WixSharp helpers that restrict a file or shortcut to x86 or 64-bit machines through an install
 * condition, read versions from a file, and mark a package as needing elevated privileges.
 */
using System.Diagnostics;
using System.IO;
using WixSharp;
using File = WixSharp.File;

namespace Installer.Infrastructure
{
    public static class MyWixExtensions
    {
        public static File InstallOnlyOn(this File wixEntity, ProcessorArchitecture processorArchitecture)
        {
            wixEntity.Condition = BuildCondition(processorArchitecture);
            return wixEntity;
        }

        public static ExeFileShortcut InstallOnlyOn(this ExeFileShortcut wixEntity, ProcessorArchitecture processorArchitecture)
        {
            wixEntity.Condition = BuildCondition(processorArchitecture);
            return wixEntity;
        }

        /// <summary>
        /// x86 tests PROCESSOR_ARCHITECTURE for x86. Any other value, including x64, accepts AMD64
        /// or IA64. The result replaces any condition the entity had.
        /// </summary>
        private static Condition BuildCondition(ProcessorArchitecture processorArchitecture)
        {
            return new Condition(
                processorArchitecture == ProcessorArchitecture.x86 ?
                @"%PROCESSOR_ARCHITECTURE=""x86""" :
                @"(%PROCESSOR_ARCHITECTURE=""AMD64"") or (%PROCESSOR_ARCHITECTURE=""IA64"")");
        }

        public static System.Version GetFileVersion(this string directoryPath, string fileName)
        {
            return new System.Version(FileVersionInfo.GetVersionInfo(Path.Combine(directoryPath, fileName)).FileVersion);
        }

        public static string GetProductVersion(this string directoryPath, string fileName)
        {
            // Each '+' becomes '_', so 1.2.3+abc gives 1.2.3_abc.
            return FileVersionInfo.GetVersionInfo(Path.Combine(directoryPath, fileName)).ProductVersion.Replace('+', '_');
        }

        public static Project AddPrivileges(this Project project)
        {
            project.Package.AttributesDefinition = "InstallPrivileges=elevated";
            return project;
        }
    }
}

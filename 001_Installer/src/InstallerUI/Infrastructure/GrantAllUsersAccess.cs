/*
 * Creates a folder, or copies or writes a file, then adds an access rule that gives Everyone (the
 * world SID) full control of that path.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace InstallerUI.Infrastructure
{
    static class GrantAllUsersAccess
    {
        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
            GrantFullControllAccess(path);
        }

        public static void FileCopy(string src, string dest)
        {
            // An existing destination file is overwritten.
            File.Copy(src, dest, true);
            GrantFullControllAccess(dest);
        }

        public static void WriteAllText(string path, string content)
        {
            File.WriteAllText(path, content);
            GrantFullControllAccess(path);
        }

        private static void GrantFullControllAccess(string fullPath)
        {
            var directoryInfo = new DirectoryInfo(fullPath);
            var directorySecurity = directoryInfo.GetAccessControl();
            var userIdentifier = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // ObjectInherit and ContainerInherit with NoPropagateInherit let the rule reach
            // immediate child files and folders but not deeper levels. The rule is added beside
            // existing rules rather than replacing them.
            directorySecurity.AddAccessRule(new FileSystemAccessRule(userIdentifier,
                                                                    FileSystemRights.FullControl,
                                                                    InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                                                                    PropagationFlags.NoPropagateInherit,
                                                                    AccessControlType.Allow));
            directoryInfo.SetAccessControl(directorySecurity);
        }
    }
}

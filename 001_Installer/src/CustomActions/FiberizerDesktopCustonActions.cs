/*
 * Windows Installer custom actions for a per-user .sor file association and a logs directory. Each
 * entry point runs its work through WixSharp's HandleErrors. Registry edits go through
 * SuppressExceptions, which logs and swallows errors, so one failed key or value neither stops the
 * others nor fails the action. Registration first clears the current-user UserChoice key, then
 * writes OpenWithList and UserChoice values under FileExts\.sor. Unregistration removes the whole
 * .sor key. The logs actions read LOGS_DIRECTORY from the session.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using WixSharp;

namespace Installer.CustomActions
{
    public class FiberizerDesktopCustonActions
    {
        [CustomAction]
        public static ActionResult RegisterFileTypeHKCU(Session session)
        {
            return session.HandleErrors(
                () =>
                {
                    session.Log("Deleting from HKCU");
                    DeleteSubKeyTree(session, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.sor\UserChoice");
                    
                    session.Log("Saving to HKCU");
                    Action<string, string, string> writeRegistryValue =
                        (subKeyName, name, value) => SuppressExceptions(
                            () =>
                                WriteToSubKey(Registry.CurrentUser,
                                    @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.sor\" +
                                    subKeyName, name, value), session);

                    // OpenWithList entry "a" names the program, and MRUList "a" lists that single
                    // entry as the only one in order.
                    writeRegistryValue("OpenWithList", "a", "fiberizer.exe");
                    writeRegistryValue("OpenWithList", "MRUList", "a");
                    writeRegistryValue("UserChoice", "Progid", @"Applications\fiberizer.exe");
                });
        }

        [CustomAction]
        public static ActionResult CreateLogsDirectory(Session session)
        {
            var logsDir = session.Property("LOGS_DIRECTORY");
            session.Log($"LOGS_DIRECTORY={logsDir}");
            return session.HandleErrors(
                () =>
                {
                    // CreateDirectory does nothing when the folder already exists, so rerunning
                    // the action still succeeds.
                    System.IO.Directory.CreateDirectory(logsDir);
                });
        }

        [CustomAction]
        public static ActionResult RemoveLogsDirectory(Session session)
        {
            var logsDir = session.Property("LOGS_DIRECTORY");
            session.Log($"LOGS_DIRECTORY={logsDir}");
            return session.HandleErrors(
                () =>
                {
                    // A missing folder counts as success. Otherwise the folder is deleted with all
                    // its contents.
                    if (!System.IO.Directory.Exists(logsDir)) return;
                    session.Log($"{logsDir} exists");
                    System.IO.Directory.Delete(logsDir, true);
                });
        }

        [CustomAction]
        public static ActionResult UnRegisterFileTypeHKCU(Session session)
        {
            return session.HandleErrors(
                () =>
                {
                    session.Log("Deleting from HKCU");
                    DeleteSubKeyTree(session, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.sor");
                });
        }

        /// <summary>
        /// Deletes each child of the key in its own SuppressExceptions, so one failing child does
        /// not skip the rest, then deletes the key itself. DeleteSubKey throws if any child
        /// survived, and the outer wrapper logs that and returns.
        /// </summary>
        private static void DeleteSubKeyTree(Session session, RegistryKey registryKey, string subKeyName)
        {
            SuppressExceptions(
                () =>
                {
                    session.Log($"deleting subKeyTree {registryKey.Name}\\{subKeyName} started");

                    using (var subKey = registryKey.OpenSubKey(subKeyName, true))
                    {
                        if (subKey == null)
                        {
                            session.Log("does not exist");
                            return;
                        }

                        var subkeyNames = subKey.GetSubKeyNames();

                        foreach (var subkeyName in subkeyNames)
                        {
                            session.Log($"deleting subkey {subkeyName}");
                            SuppressExceptions(() => { subKey.DeleteSubKeyTree(subkeyName, false); }, session);
                        }
                    }

                    registryKey.DeleteSubKey(subKeyName);
                    session.Log($"deleting subKeyTree {registryKey.Name}\\{subKeyName} finished");
                }, session);
        }

        private static void SuppressExceptions(System.Action action, Session session)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception e)
            {
                session.Log($"Exception: {e.Message}");
            }
        }

        /// <summary>
        /// CreateSubKey opens the key or creates any missing part of the path, and the value is
        /// then stored as a string.
        /// </summary>
        private static void WriteToSubKey(RegistryKey registryKey, string subKeyName, string name, string value)
        {
            using (var key = registryKey.CreateSubKey(subKeyName))
            {
                key.SetValue(name, value);
            }
        }
    }
}

/*
 * Deletes *.log files from INSTALL_DIR. If a deletion throws, the action kills running ltsync
 * processes and tries once more. RemoveLogsNotThrows returns true only when every file was
 * deleted. KillLtSyncProcessThrows returns true when killing threw.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using WixSharp;
using File = System.IO.File;

namespace Installer.CustomActions
{
    public static class LTSyncCustomActions
    {
        [CustomAction]
        public static ActionResult RemoveLogs(Session session)
        {
            var installDir = session.Property("INSTALL_DIR");
            session.Log($"INSTALL_DIR={installDir}");
            return session.HandleErrors(
                () =>
                {
                    if (RemoveLogsNotThrows(session, installDir)) return;

                    // True here means killing failed, so the retry is skipped. The second
                    // attempt's result is ignored either way.
                    if(KillLtSyncProcessThrows(session)) return;
                    
                    session.Log("second attempt");
                    RemoveLogsNotThrows(session, installDir);
                });
        }

        private static bool RemoveLogsNotThrows(Session session, string installDir)
        {
            try
            {
                foreach (var filePath in Directory.GetFiles(installDir, "*.log"))
                {
                    session.Log($"deleting file {filePath}");
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                session.Log(ex.ToString());
                return false;
            }
            return true;
        }

        private static bool KillLtSyncProcessThrows(Session session)
        {
            try
            {
                foreach (var process in Process.GetProcessesByName("ltsync"))
                {
                    process.Kill();
                    // Waits for each killed process to end so its handles are released before the
                    // retry.
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                session.Log(ex.ToString());
                return true;
            }
            return false;
        }
    }
}

/*
 * Registers and unregisters SORSE.dll, and SORSE64.dll when present, by running SORSEConfig.exe
 * and SORSEConfig64.exe from INSTALL_DIR. A separate action deletes the install.log those runs
 * write. RunAndWait starts each tool hidden, copies its stdout into the installer log, and waits
 * for exit. The exit code is not read, so only exceptions, such as a missing executable, fail an
 * action through HandleErrors.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using WixSharp;
using File = System.IO.File;

namespace Installer.CustomActions
{
    public class SorseCustomActions
    {
        [CustomAction]
        public static ActionResult RegisterSorseApp(Session session)
        {
            var installDir = session.Property("INSTALL_DIR");
            session.Log($"INSTALL_DIR={installDir}");
            return session.HandleErrors(
                () =>
                {
                    var filePath = Path.Combine(installDir, "SORSE.dll");
                    var logFilePath = Path.Combine(installDir, "install.log");
                    // The 32-bit tool always runs and also re-registers the schema. Both
                    // registration runs write to the same install.log.
                    RunAndWait(
                        session,
                        Path.Combine(installDir, "SORSEConfig.exe"),
                        $@"/nogui /enableall /registerdll ""{filePath}"" /reregisterschema /log ""{logFilePath}""");

                    var file64Path = Path.Combine(installDir, "SORSE64.dll");
                    // The 64-bit step runs only when SORSE64.dll exists, and it omits
                    // /reregisterschema.
                    if (File.Exists(file64Path))
                    {
                        RunAndWait(
                            session,
                            Path.Combine(installDir, "SORSEConfig64.exe"),
                            $@"/nogui /enableall /registerdll ""{file64Path}"" /log ""{logFilePath}""");
                    }
                });
        }

        [CustomAction]
        public static ActionResult UnregisterSorseApp(Session session)
        {
            var installDir = session.Property("INSTALL_DIR");
            session.Log($"INSTALL_DIR={installDir}");
            return session.HandleErrors(
                () =>
                {
                    RunAndWait(
                        session,
                        Path.Combine(installDir, "SORSEConfig.exe"),
                        @"/nogui /disableall /unregisterdll SORSE.dll /unregisterschema");

                    // On removal the 64-bit step depends on SORSEConfig64.exe existing rather than
                    // the DLL. The DLLs are named without a folder.
                    var file64Path = Path.Combine(installDir, "SORSEConfig64.exe");
                    if (File.Exists(file64Path))
                    {
                        RunAndWait(
                            session,
                            file64Path,
                            @"/nogui /disableall /unregisterdll SORSE64.dll /unregisterschema");
                    }
                });
        }

        [CustomAction]
        public static ActionResult RemoveSorseInstallLog(Session session)
        {
            var installDir = session.Property("INSTALL_DIR");
            session.Log($"INSTALL_DIR={installDir}");
            return session.HandleErrors(
                () =>
                {
                    var logFilePath = Path.Combine(installDir, "install.log");
                    // The log is deleted only if present, so a missing log is not an error.
                    if(File.Exists(logFilePath))
                        File.Delete(logFilePath);
                });
        }

        private static void RunAndWait(Session session, string executablePath, string commandLine)
        {
            session.Log($"Executable is {executablePath}");
            session.Log($"CommandLine is {commandLine}");
            var process = new Process
            {
                StartInfo =
                {
                    FileName = executablePath,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    Arguments = commandLine
                }

            };
            process.Start();
            // Stdout is read to its end before WaitForExit, so a full output pipe cannot stall the
            // child.
            while (!process.StandardOutput.EndOfStream)
            {
                var line = process.StandardOutput.ReadLine();
                session.Log(line);
            }

            process.WaitForExit();
            process.Close();
            session.Log($"{Path.GetFileName(executablePath)} finished");
        }
    }
}

/*
 * Windows Installer custom actions that create a shared logs folder, add and remove the
 * application's native image with the 32-bit ngen.exe, delete leftover *.tmp and previous config
 * files, and write a default locale into the config. Each action reads its inputs from session
 * properties and logs them first. The ngen path comes from the .NET 4 registry install path,
 * mapped to the 32-bit Framework folder. Checks made before HandleErrors return NotExecuted.
 * Exceptions inside HandleErrors decide the action's result.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using static System.Xml.Linq.XName;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Xml.Linq;
using WixSharp;
using InstallerUI.Infrastructure;

namespace Installer.CustomActions
{
    public class FiberizerDesktopPlusCustomActions
    {
        private const string DotNetRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        /// <summary>
        /// Reads InstallPath of .NET Framework 4 and replaces Framework64 with Framework. For
        /// example, ...\Framework64\v4.0.30319\ becomes ...\Framework\v4.0.30319\. A path without
        /// Framework64 is returned as read.
        /// </summary>
        private static string DotNet32BitPath
        {
            get
            {
                var pathFrom64Bit = (string)Registry.GetValue(DotNetRegistryKey, "InstallPath", null);

                if (!pathFrom64Bit.Contains("Framework64")) return pathFrom64Bit;

                return pathFrom64Bit.Replace("Framework64", "Framework");
            }
        }

        [CustomAction]
        public static ActionResult CreateLogsFolder(Session session)
        {
            var logsFolder = session.Property("LOGS_FOLDER");
            session.Log($"LOGS_FOLDER={logsFolder}");
            
            session.Log($"checking folder={logsFolder}");
            // An existing folder is left as is, its permissions are not applied again, and the
            // action reports NotExecuted.
            if (Directory.Exists(logsFolder))
            {
                session.Log($"Not executed because the folder '{logsFolder}' exists");
                return ActionResult.NotExecuted;
            }

            return session.HandleErrors(
                () =>
                {
                    // Creates the folder and adds a full-control rule for Everyone, so any user
                    // account can write the logs.
                    GrantAllUsersAccess.CreateDirectory(logsFolder);
                    session.Log("Logs folder created");
                });
        }

        [CustomAction]
        public static ActionResult PreJit(Session session)
        {
            var appFile = session.Property("APP_FILE");
            session.Log($"APP_FILE={appFile}");

            session.Log($"checking file={appFile}");
            var isExists = System.IO.File.Exists(appFile);
            session.Log(isExists.ToString());
            if (!isExists)
            {
                session.Log($"Not executed due to missing {appFile}");
                return ActionResult.NotExecuted;
            }

            var ngen32Path = Path.Combine(DotNet32BitPath, "ngen.exe");
            session.Log($"ngen32Path={ngen32Path}");
            return session.HandleErrors(
                () =>
                {
                    var process = new Process
                    {
                        StartInfo =
                        {
                            FileName = ngen32Path,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            CreateNoWindow = true,
                            Arguments = $"install \"{appFile}\""
                        }
                    };

                    process.Start();
                    // Stdout is logged line by line until the tool closes it, and stderr is not
                    // redirected. ngen's exit code is not read, so only an exception changes the
                    // result.
                    while (!process.StandardOutput.EndOfStream)
                    {
                        var line = process.StandardOutput.ReadLine();
                        session.Log(line);
                    }

                    process.WaitForExit();
                    process.Close();
                    session.Log("ngen.exe finished");
                });
        }

        /// <summary>
        /// Mirrors PreJit with ngen uninstall. APP_FILE must still exist, or the action reports
        /// NotExecuted.
        /// </summary>
        [CustomAction]
        public static ActionResult UnJit(Session session)
        {
            var appFile = session.Property("APP_FILE");
            session.Log($"APP_FILE={appFile}");

            session.Log($"checking file={appFile}");
            var isExists = System.IO.File.Exists(appFile);
            session.Log(isExists.ToString());
            if (!isExists)
            {
                session.Log($"Not executed due to missing {appFile}");
                return ActionResult.NotExecuted;
            }

            var ngen32Path = Path.Combine(DotNet32BitPath, "ngen.exe");
            session.Log($"ngen32Path={ngen32Path}");

            return session.HandleErrors(
                () =>
                {
                    var process = new Process
                    {
                        StartInfo =
                        {
                            FileName = ngen32Path,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            CreateNoWindow = true,
                            Arguments = $"uninstall \"{appFile}\""
                        }
                    };

                    process.Start();
                    while (!process.StandardOutput.EndOfStream)
                    {
                        var line = process.StandardOutput.ReadLine();
                        session.Log(line);
                    }

                    process.WaitForExit();
                    process.Close();
                    session.Log("ngen.exe finished");
                });
        }

        [CustomAction]
        public static ActionResult RemoveTempFiles(Session session)
        {
            session.Log("INSTALL_DIR=" + session.Property("INSTALL_DIR"));
            return session.HandleErrors(
                () =>
                {
                    var installDir = session.Property("INSTALL_DIR");
                    try
                    {
                        // Only the top level of INSTALL_DIR is searched. The first file that
                        // cannot be deleted stops the loop.
                        foreach (string tmpFile in Directory.GetFiles(installDir, "*.tmp"))
                        {
                            session.Log($"Removing file {tmpFile}");
                            System.IO.File.Delete(tmpFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        session.Log(ex.ToString());
                        // Rethrown after logging so HandleErrors still sees the failure. The
                        // finally block logs completion either way.
                        throw;
                    }
                    finally
                    {
                        session.Log("RemoveTempFiles finished");
                    }
                });
        }

        [CustomAction]
        public static ActionResult RemovePreviousConfigFile(Session session)
        {
            session.Log("CONFIG_FILE=" + session.Property("CONFIG_FILE"));
            return session.HandleErrors(
                () =>
                {
                    var configFile = session.Property("CONFIG_FILE");
                    try
                    {
                        // A missing file is not treated as an error.
                        if (System.IO.File.Exists(configFile))
                        {
                            System.IO.File.Delete(configFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        session.Log(ex.ToString());
                        throw;
                    }
                    finally
                    {
                        session.Log("RemovePreviousConfigFile finished");
                    }
                });
        }

        [CustomAction]
        public static ActionResult SetDefaultLocale(Session session)
        {
            session.Log("CONFIG_FILE=" + session.Property("CONFIG_FILE"));
            session.Log("DEFAULT_LOCALE=" + session.Property("DEFAULT_LOCALE"));
            return session.HandleErrors(
                () =>
                {
                    var configFile = session.Property("CONFIG_FILE");
                    var defaultLocale = session.Property("DEFAULT_LOCALE");

                    // Load throws when CONFIG_FILE is missing or is not XML, and that failure
                    // fails the action.
                    var document = XDocument.Load(configFile);
                    // Appends <add key="Locale" value="..."/> under appSettings. An existing
                    // Locale entry is not removed, so each run adds another.
                    document.Select("configuration/appSettings")
                        .Add(new XElement("add")
                                .AddAttributes(
                                    new Dictionary<string, string>
                                    {
                                        {"key", "Locale"},
                                        {"value", defaultLocale}
                                    })
                             );
                    document.Save(configFile);
                });
        }
    }
}

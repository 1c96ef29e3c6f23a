/*
 * Signs a bundle or an MSI by running external commands in a fixed order, and it ends the process
 * on the first failure. For a bundle, the configured insignia tool first writes engine.exe out of
 * the bundle. That file is signed, the same tool writes it back into the bundle in place, and the
 * whole bundle is signed last because writing the engine back changes the bundle.
 */
using System;
using System.Configuration;
using System.IO;
using Installer.Commands;

namespace Installer
{
    public class BrasatorSigner
    {
        public static void SignBundle(string bundleFullPath) {
         
            string insigniaExePath = ConfigurationManager.AppSettings["insigniaExe"];

            CommandBase[] commands =
            {
                new Command {
                                FullPath = insigniaExePath,
                                Arguments = $"-ib \"{bundleFullPath}\" -o engine.exe"
                },
                new SignWithDigiCertCommand()
                {
                    TargetFile = "engine.exe"
                },
                new Command
                {
                    FullPath = insigniaExePath,
                    Arguments = $"-ab engine.exe \"{bundleFullPath}\" -o \"{bundleFullPath}\""
                },
                new SignWithDigiCertCommand
                {
                    TargetFile = bundleFullPath
                }
            };

            // Any failed step ends the process through Environment.FailFast, so the later steps
            // and the deletion of engine.exe are skipped.
            foreach (CommandBase cb in commands)
            {
                if (cb.CallAndGetResult() == false)
                {
                    Console.WriteLine("Bundle signing failed! Break.");
                    Environment.FailFast($"Error signing {bundleFullPath}");
                }
            }

            // engine.exe is a relative path, so it is created and removed in the current working
            // directory.
            File.Delete("engine.exe");
        }

        public static string SignMsi(string msiFullPath) {
            SignWithDigiCertCommand cb = new SignWithDigiCertCommand() { TargetFile = msiFullPath };

            if (cb.CallAndGetResult() == false) {
                Console.WriteLine("Msi signing failed! Break");
                Environment.FailFast($"Error signing {msiFullPath}");
            }

            // Returns the input path unchanged, so a caller can use the call inline.
            return msiFullPath;
        }
    }
}

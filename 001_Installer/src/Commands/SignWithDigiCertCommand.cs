/*
 * Runs external processes and reports success by exit code. SignWithDigiCertCommand builds an
 * smctl sign call keyed by a certificate fingerprint, prints the current Windows account and the
 * command line, and hands the call to Command. Any exception, such as a failed process start,
 * becomes false. Command starts FullPath with redirected output, echoes stdout and stderr to the
 * console, and returns true only when the exit code is 0.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;

namespace Installer.Commands
{
    public sealed class SignWithDigiCertCommand: CommandBase
    {
        private const string Smctl = "smctl.exe";
        private const string CertificateFingerprint = "<CERTIFICATE_FINGERPRINT>";

        public string TargetFile { get; set; }

        public override bool CallAndGetResult()
        {
            try
            {
                var command = new Command
                {
                    FullPath = Smctl,
                    Arguments = $"sign --fingerprint {CertificateFingerprint} --input \"{TargetFile}\""
                };
                System.Console.WriteLine(WindowsIdentity.GetCurrent().Name);
                System.Console.WriteLine(command.FullPath);
                System.Console.WriteLine(command.Arguments);
                return command.CallAndGetResult();
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e);
                return false;
            }

        }
    }

    internal sealed class Command : CommandBase
    {
        public string Arguments { get; set; }

        public override bool CallAndGetResult()
        {
            var process = new Process
            {
                StartInfo =
                {
                    FileName = FullPath,
                    Arguments = Arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };
            process.Start();
            // Stderr is drained asynchronously while stdout is read on this thread. A child that
            // fills the stderr pipe therefore cannot stall while this code waits on stdout.
            var errorReading = process.StandardError.ReadToEndAsync();
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                Console.WriteLine(line);
            }

            // Blocks until stderr reaches end of stream, which happens once the child closes it.
            var error = errorReading.Result;
            if (!string.IsNullOrEmpty(error))
            {
                Console.WriteLine(error);
            }
            process.WaitForExit();
            // The exit code is read before Close, because Close releases the process handle and
            // ExitCode is then no longer available.
            var succeeded = process.ExitCode == 0;
            process.Close();
            return succeeded;
        }
    }
}

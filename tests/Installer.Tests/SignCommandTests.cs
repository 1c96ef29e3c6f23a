/*
 * Tests the sign command against a fake signtool, a shell script that appends each call's
 * arguments to calls.log and succeeds only for one timestamp service. Each test points the
 * command's FullPath at that script in a fresh temp folder, runs it, then checks the result and
 * the logged calls.
 */
using System;
using System.IO;
using System.Linq;
using Installer.Commands;
using Xunit;

namespace Installer.Tests
{
    public class SignCommandTests
    {
        /// <summary>A signtool that logs its arguments and succeeds only with the given timestamp service.</summary>
        private static string SignTool(string folder, string goodService)
        {
            var path = Path.Combine(folder, "signtool.exe");
            // The case pattern requires a space after the service URL, so it matches only a whole
            // /tr value followed by more arguments; any other call exits 1.
            File.WriteAllText(path, $"#!/bin/sh\necho \"$@\" >> \"{folder}/calls.log\"\ncase \"$*\" in *\"/tr {goodService} \"*) exit 0;; esac\nexit 1\n");
            InstallerRun.Run("chmod", $"+x \"{path}\"", folder);
            return path;
        }

        private static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "installer-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void Signs_with_the_pfx_trying_each_timestamp_service_in_order()
        {
            var folder = NewFolder();
            var command = new SignCommand { CertificatePfx = "brasator.pfx", CertificatePassword = "secret", TargetFile = "Setup.exe" };
            // Only index 1 succeeds, so index 0 fails first and exactly two calls get logged.
            command.FullPath = SignTool(folder, command.TimestampServices[1]);

            Assert.True(command.CallAndGetResult());
            Assert.Equal(new[]
            {
                $"sign /f brasator.pfx /p secret /tr {command.TimestampServices[0]} /td SHA256 Setup.exe",
                $"sign /f brasator.pfx /p secret /tr {command.TimestampServices[1]} /td SHA256 Setup.exe"
            }, File.ReadAllLines(Path.Combine(folder, "calls.log")));
        }

        [Fact]
        public void Gives_up_after_ten_rounds_of_all_services()
        {
            var folder = NewFolder();
            var command = new SignCommand { CertificatePfx = "brasator.pfx", CertificatePassword = "secret", TargetFile = "Setup.exe" };
            // No service is named none, so every attempt fails; with three services, ten rounds
            // give 30 calls.
            command.FullPath = SignTool(folder, "none");

            Assert.False(command.CallAndGetResult());
            var calls = File.ReadAllLines(Path.Combine(folder, "calls.log"));
            Assert.Equal(10 * command.TimestampServices.Length, calls.Length);
            Assert.Contains(command.TimestampServices.Last(), calls.Last());
        }
    }
}

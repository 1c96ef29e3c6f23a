/*
 * Checks library behaviour without running Installer.exe: the resource strings against the values
 * quoted in their designer comments, and the WixSharp helpers against the conditions and
 * attributes they set.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Installer.Infrastructure;
using WixSharp;
using Xunit;

namespace Installer.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void Strings_hold_the_neutral_values_the_designer_gives()
        {
            var designer = System.IO.File.ReadAllText(Path.Combine(InstallerRun.Repo, "002_Languages", "src", "Strings.Designer.cs"));
            // Captures the quoted value from each "similar to ..." comment and the property name
            // that follows it; Singleline lets multi-line values match.
            var expected = Regex.Matches(designer, @"similar to (.*?)\.\r?\n\s*/// </summary>\s*public static string (\w+)", RegexOptions.Singleline)
                .Cast<Match>().ToList();
            // The invariant culture makes the properties return the neutral resources rather than
            // a translation.
            Languages.Strings.Culture = CultureInfo.InvariantCulture;

            Assert.Equal(30, expected.Count);
            foreach (var match in expected)
            {
                var value = (string)typeof(Languages.Strings).GetProperty(match.Groups[2].Value).GetValue(null);
                // The "///" prefixes of continued comment lines are turned into newlines, and CRLF
                // in the value is normalised, so the two compare line by line.
                Assert.Equal(Regex.Replace(match.Groups[1].Value, @"\r?\n\s*///", "\n"), value.Replace("\r\n", "\n"));
            }
        }

        [Fact]
        public void InstallOnlyOn_and_AddPrivileges_set_the_conditions_and_package_attributes()
        {
            var file = new WixSharp.File("SORSE64.dll").InstallOnlyOn(ProcessorArchitecture.x64);
            var shortcut = new ExeFileShortcut("Config", "[INSTALL_DIR]SORSEConfig.exe", "").InstallOnlyOn(ProcessorArchitecture.x86);
            var project = new ManagedProject().AddPrivileges();

            // x64 accepts both AMD64 and IA64 processor architectures; x86 checks for a single
            // value.
            Assert.Equal(@"(%PROCESSOR_ARCHITECTURE=""AMD64"") or (%PROCESSOR_ARCHITECTURE=""IA64"")", file.Condition.Value);
            Assert.Equal(@"%PROCESSOR_ARCHITECTURE=""x86""", shortcut.Condition.Value);
            Assert.Equal("InstallPrivileges=elevated", project.Package.AttributesDefinition);
        }
    }
}

/*
 * Signs TargetFile with a PFX certificate and its password, trying each timestamp server in order
 * until one run of Command exits with code zero.
 */
namespace Installer.Commands
{
    public sealed class SignCommand : CommandBase
    {
        public string[] TimestampServices = {
            "http://rfc3161timestamp.globalsign.com/advanced",
            "http://timestamp.digicert.com",
            "http://timestamp.globalsign.com/scripts/timestamp.dll",
            "http://tsa.starfieldtech.com",
            "http://timestamp.comodoca.com/authenticode",
            "http://timestamp.verisign.com/scripts/timstamp.dll"
        };
        public string CertificatePfx { get; set; }
        public string CertificatePassword { get; set; }

        public string TargetFile { get; set; }

        public override bool CallAndGetResult()
        {
            // The outer loop allows at most 10 × 6 = 60 attempts. With an empty TimestampServices
            // array no attempt is made and false is returned.
            for (var loopCount = 0; loopCount < 10; loopCount++)
            {
                foreach (var timestampService in TimestampServices)
                {

                    var command = new Command
                    {
                        FullPath = FullPath,
                        Arguments = $"sign /f \"{CertificatePfx}\" /p {CertificatePassword} /tr {timestampService} /td SHA256 \"{TargetFile}\""
                    };
                    if (command.CallAndGetResult())
                    {
                        return true;
                    }
                }
                
            }
            return false;
        }
    }
}

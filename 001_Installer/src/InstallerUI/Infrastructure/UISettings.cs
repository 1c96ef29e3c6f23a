using System.IO;
using Newtonsoft.Json;

namespace InstallerUI.Infrastructure
{
    /// <summary>
    /// The setup UI's settings, saved by the build as a bundle payload and read by the UI.
    /// </summary>
    public class UISettings
    {
        public const string FileName = "UISettings.json";

        public string Locale { get; set; }

        public void SaveToFolder(string folder)
        {
            File.WriteAllText(Path.Combine(folder, FileName), JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}

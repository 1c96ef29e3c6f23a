/*
 * Holds separate on/off boolean flags, one for each build target.
 */
namespace Installer
{
    public class BuildTasks
    {
        public bool Sorse { get; set; }
        public bool FiberizerDesktop { get; set; }
        public bool FiberizerDesktopPlus { get; set; }
        public bool LtSync { get; set; }
        public bool Fiberscope { get; set; }
    }
}

/*
 * Abstract base for commands that run the executable at FullPath and report success as a bool.
 */
namespace Installer.Commands
{
    public abstract class CommandBase
    {
        public abstract bool CallAndGetResult();

        public string FullPath { get; set; }
    }
}

/*
 * Processor families used to choose install conditions for files and shortcuts.
 */
namespace Installer.Infrastructure
{
    public enum ProcessorArchitecture
    {
        x86 = 0,
        x64 = 1
    }
}

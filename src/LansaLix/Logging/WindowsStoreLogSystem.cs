/*
 * Adds nothing to StandaloneProdLogSystem, so it uses that rotated logfile.log setup.
 */
namespace LansaLix.Logging
{
    public sealed class WindowsStoreLogSystem : StandaloneProdLogSystem
    {
    }
}

/*
 * Adds nothing to SimpleLogSystem, so it uses that single-file setup.
 */
namespace LansaLix.Logging
{
    public sealed class IOSLogSystem : SimpleLogSystem
    {

    }
}

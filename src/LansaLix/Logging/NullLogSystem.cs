/*
 * Init registers no providers, so messages reach no output; the log root is empty.
 */
namespace LansaLix.Logging
{
    public class NullLogSystem : LogSystem
    {
        public override void Init() {
        }

        public override string GetLogRootDir() {
            return string.Empty;
        }
    }
}

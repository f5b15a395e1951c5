// Stand-in for the SickDev DevConsole's command history: the lines entered, oldest first.
using System.Collections.Generic;
using System.Linq;

namespace SickDev.CommandSystem
{
    public class CommandHistory
    {
        private readonly List<string> lines = new List<string>();

        public void Add(string line)
        {
            lines.Add(line ?? string.Empty);
        }

        /// <summary>The last <paramref name="count"/> non-blank lines, oldest first.</summary>
        public IEnumerable<string> GetMostRecentCommands(int count)
        {
            List<string> commands = lines.Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
            return commands.Skip(System.Math.Max(0, commands.Count - count)).ToList();
        }
    }
}

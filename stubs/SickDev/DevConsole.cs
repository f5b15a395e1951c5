// Stand-in for the SickDev DevConsole: the in-game developer console (no window is drawn); it keeps the commands added to it, runs a typed line by alias with its arguments, and keeps the line history.
// The game reaches it through "using SickDev.CommandSystem" and as SickDev.CommandSystem.DevConsole, so it lives in that namespace.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SickDev.CommandSystem
{
    public class DevConsole : MonoBehaviour
    {
        private static DevConsole instance;

        private readonly Dictionary<string, Command> commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        public static DevConsole singleton
        {
            get
            {
                if (instance == null)
                {
                    instance = new GameObject(nameof(DevConsole)).AddComponent<DevConsole>();
                }
                return instance;
            }
        }

        public CommandHistory history { get; } = new CommandHistory();

        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }
        }

        /// <summary>Hides the console window; the stand-in draws none.</summary>
        public void Close()
        {
        }

        /// <summary>Adds a command, replacing one already added under the same alias.</summary>
        public void AddCommand(Command command)
        {
            commands[command.alias] = command;
        }

        /// <summary>
        /// Runs a console line: its first word names the command (any case), the rest are its
        /// arguments, split at spaces; double quotes keep spaces inside one argument.
        /// </summary>
        public object RunCommand(string line)
        {
            List<string> words = Split(line);
            if (words.Count == 0)
            {
                throw new ArgumentException("No command given.");
            }
            if (!commands.TryGetValue(words[0], out Command command))
            {
                throw new KeyNotFoundException($"Unknown command '{words[0]}'.");
            }
            return command.Execute(words.GetRange(1, words.Count - 1).ToArray());
        }

        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new System.Text.StringBuilder();
            bool quoted = false;
            bool hasWord = false;
            foreach (char c in line ?? string.Empty)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    hasWord = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (hasWord)
                    {
                        words.Add(word.ToString());
                        word.Clear();
                        hasWord = false;
                    }
                }
                else
                {
                    word.Append(c);
                    hasWord = true;
                }
            }
            if (hasWord)
            {
                words.Add(word.ToString());
            }
            return words;
        }
    }
}

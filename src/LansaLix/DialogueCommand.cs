/*
 * Parses a bracketed command string into a command name and an ordered list of string parameters,
 * and lets callers read those parameters by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using UnityEngine;

namespace LansaLix
{
    /// <summary>
    /// A command that can be directed at a dialogue display.
    /// </summary>
    [Serializable]
    public sealed class DialogueCommand
    {
        public string Command
        {
            get => command;
        }
        public IReadOnlyList<string> Parameters
        {
            get => parameters;
        }

        [SerializeField] private string command = string.Empty;
        [SerializeField] private List<string> parameters = new List<string>();


        public DialogueCommand(string input, out bool isValid)
        {
            // Brackets are stripped anywhere in the input, not only at the ends, and a null input
            // throws. Example: " [shake: 3 :: fast] " splits into "shake", "3", "", "fast" before
            // trimming.
            List<string> commandParts = input
                .Replace("[", "").Replace("]", "")
                .Split(':')
                .ToList();

            for (int i = 0; i < commandParts.Count; i++)
            {
                string part = commandParts[i].Trim();

                if (string.IsNullOrWhiteSpace(part))
                {
                    continue;
                }

                // Index 0 is always the command slot even when blank, so "[:x]" leaves the command
                // empty, stores "x" as a parameter and reports invalid. Blank parts are skipped,
                // so "[a::b]" puts "b" at parameter index 0.
                if (i == 0)
                {
                    command = part;
                }
                else
                {
                    parameters.Add(part);
                }
            }

            isValid = !string.IsNullOrWhiteSpace(command);
        }
        
        /// <summary>
        /// Returns false with an empty string for an out-of-range index, and false for a
        /// whitespace-only entry.
        /// </summary>
        public bool TryGetParam(int index, out string param)
        {
            param = parameters.HasIndex(index) ? parameters[index] : string.Empty;
            return !string.IsNullOrWhiteSpace(param);
        }
    }
}

/*
 * Parses a command line into flag/value pairs, either from one string split on whitespace with
 * double-quoted spans kept whole, or from an already split array such as the one
 * Environment.GetCommandLineArgs returns. Both constructors end in the array form of Init, which
 * fills a name-to-value dictionary and an ordered list of names. The typed getters read that
 * dictionary and return a caller-supplied fallback when a name is absent or its value will not
 * parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using LansaLix.Logging;




namespace LansaLix
{
    public sealed class CommandLineArgs
    {
        private Dictionary<string, string> _args = new Dictionary<string, string>();
        private List<string> _names = new List<string>();


        public CommandLineArgs(string commandLine)
        {
            Init(commandLine);
        }

        public CommandLineArgs(string[] commandLine)
        {
            Init(commandLine);
        }

        private void Init(string commandLine)
        {
            // Each match is either a quoted span, whose group holds the text between unescaped
            // quotes, or a run of non-space characters; e.g. -map "big world" -x yields -map, big
            // world and -x. Backslashes before quotes stay in the text.
            MatchCollection matches = Regex.Matches(commandLine, @"(?<!\\)""(?<Group1>.*?)(?<!\\)""|(?<Group1>\S+)");
            Init(matches.Cast<Match>().Select(match => match.Groups[1].Value).ToArray());
        }

        private void Init(string[] commandLine)
        {
            _args.Clear();
            _names.Clear();

            for (var i = 0; i < commandLine.Length; ++i)
            {
                var arg = commandLine[i];
                var value = i + 1 < commandLine.Length ? commandLine[i + 1] : string.Empty;
                // A token starting with - takes the next token as its value unless that one also
                // starts with -, so -a -b v c gives -a empty, -b v and c empty; a negative number
                // after a flag is read as a flag of its own.
                if (arg.StartsWith("-") && !value.StartsWith("-"))
                {
                    _args[arg] = value;
                    ++i;
                }
                else
                {
                    _args[arg] = string.Empty;
                }

                // A repeated name keeps its last value and moves to the end of the order.
                _names.Remove(arg);
                _names.Add(arg);
            }
        }

        public bool IsEmpty()
        {
            return _args.Count == 0;
        }

        public bool HasArg(string name)
        {
            return _args.ContainsKey(name);
        }

        public string GetArgValue(string name, string failureValue = null)
        {
            if (!_args.TryGetValue(name, out var value))
            {
                return failureValue;
            }

            return value;
        }


        public int GetArgInt(string name, int failureValue = 0)
        {
            var valueString = GetArgValue(name);
            return valueString != null && int.TryParse(valueString, out var value) ? value : failureValue;
        }

        public T GetArgValueEnum<T>(string name, T failureValue) where T : struct
        {
            var value = GetArgValue(name);
            return value != null && Enum.TryParse<T>(value, true, out var result) ? result : failureValue;
        }

        public bool GetArgValueBool(string name)
        {
            var valueStr = GetArgValue(name, null);
            // A present name counts as true for any value except false in any letter case,
            // including the empty value of a bare flag; an absent name is false.
            return valueStr != null && string.Compare(valueStr, "false", true) != 0;
        }

        public void SetArg(string name, string value = "")
        {
            Log.Assert(name.StartsWith("-"), LogGroups.Engine, "name should start with -");
            Log.Assert(value == null || !value.Any(char.IsWhiteSpace), LogGroups.Engine,
                       "value should not have any white space");
            value ??= string.Empty;

            _args[name] = value;
            if (!_names.Contains(name))
            {
                _names.Add(name);
            }
        }

        public void RemoveArg(string name)
        {
            _args.Remove(name);
            _names.Remove(name);
        }

        public static CommandLineArgs GetRuntimeArgs(bool record = true)
        {
            return GetApplicationArgs();
        }

        public static CommandLineArgs GetApplicationArgs()
        {
            return new CommandLineArgs(Environment.GetCommandLineArgs());
        }
    }
}

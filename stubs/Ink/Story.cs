// Stand-in for the ink narrative runtime (namespace Ink.Runtime): a story made from its compiled JSON, whose global variables are read from that JSON; its content is not run, so every path ends at once with no text and no choices.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Ink.Runtime
{
    public class StoryException : Exception
    {
        public StoryException(string message) : base(message)
        {
        }
    }

    public class Choice
    {
        public string text;
        public string optionalText;
        public int index;
        public int id;
        public string choiceId;
        public bool conditionPassed = true;
    }

    /// <summary>The story's global variables by name.</summary>
    public class VariablesState
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>The variable's value, or null when the story declares no such variable.</summary>
        public object this[string variableName]
        {
            get => variableName != null && values.TryGetValue(variableName, out object value) ? value : null;
            set
            {
                if (variableName == null)
                    throw new ArgumentNullException(nameof(variableName));
                values[variableName] = value;
            }
        }
    }

    /// <summary>Where the story is and what it holds: saved to JSON and loaded back.</summary>
    public class StoryState
    {
        readonly Story story;

        internal StoryState(Story story)
        {
            this.story = story;
        }

        internal string currentPath;
        internal int storySeed;

        public void SetSeed(int seed)
        {
            storySeed = seed;
        }

        public string ToJson()
        {
            Dictionary<string, object> root = new Dictionary<string, object>
            {
                ["variablesState"] = new Dictionary<string, object>(story.variablesState.values),
                ["storySeed"] = storySeed,
                ["currentPath"] = currentPath,
            };
            return InkJson.Write(root);
        }

        public void LoadJson(string json)
        {
            if (!(InkJson.Read(json) is Dictionary<string, object> root))
                throw new StoryException("Story state is not a JSON object");
            if (root.TryGetValue("variablesState", out object vars) && vars is Dictionary<string, object> saved)
            {
                foreach (KeyValuePair<string, object> kv in saved)
                    story.variablesState.values[kv.Key] = kv.Value;
            }
            if (root.TryGetValue("storySeed", out object seed) && seed is int s)
                storySeed = s;
            if (root.TryGetValue("currentPath", out object path))
                currentPath = path as string;
        }
    }

    public class Story
    {
        public delegate object ExternalFunction(object[] args);

        readonly Dictionary<string, ExternalFunction> externals = new Dictionary<string, ExternalFunction>();

        public Story(string jsonString)
        {
            variablesState = new VariablesState();
            state = new StoryState(this);
            ReadGlobals(InkJson.Read(jsonString));
        }

        public StoryState state { get; }
        public VariablesState variablesState { get; }
        public bool canContinue => false;
        public List<Choice> currentChoices { get; } = new List<Choice>();
        public List<string> currentTags { get; } = new List<string>();

        public string Continue()
        {
            throw new StoryException("Can't continue - should check canContinue before calling Continue");
        }

        public void ChoosePathString(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("Path is empty", nameof(path));
            state.currentPath = path;
            currentChoices.Clear();
            currentTags.Clear();
        }

        public void ChooseChoiceIndex(int choiceIdx)
        {
            if (choiceIdx < 0 || choiceIdx >= currentChoices.Count)
                throw new StoryException("choice out of range");
            currentChoices.Clear();
        }

        public void BindExternalFunctionGeneral(string funcName, ExternalFunction func)
        {
            if (func == null)
                throw new ArgumentNullException(nameof(func));
            if (externals.ContainsKey(funcName))
                throw new StoryException("Function '" + funcName + "' has already been bound.");
            externals[funcName] = func;
        }

        public void BindExternalFunction(string funcName, Func<object> func)
        {
            if (func == null)
                throw new ArgumentNullException(nameof(func));
            BindExternalFunctionGeneral(funcName, args => func());
        }

        public bool TryUnbindExternalFunction(string funcName)
        {
            return funcName != null && externals.Remove(funcName);
        }

        // The compiled story keeps its global variables in the "global decl" container at the end of
        // its root: each value is followed by {"VAR=": name}.
        void ReadGlobals(object json)
        {
            if (!(json is Dictionary<string, object> top) || !top.TryGetValue("root", out object rootObj) || !(rootObj is List<object> root) || root.Count == 0)
                return;
            if (!(root[root.Count - 1] is Dictionary<string, object> named) || !named.TryGetValue("global decl", out object declObj) || !(declObj is List<object> decl))
                return;
            for (int i = 1; i < decl.Count; i++)
            {
                if (!(decl[i] is Dictionary<string, object> assign) || !assign.TryGetValue("VAR=", out object nameObj) || !(nameObj is string name))
                    continue;
                object value = decl[i - 1];
                if (value is string s && s.StartsWith("^", StringComparison.Ordinal))
                    variablesState.values[name] = s.Substring(1);
                else if (value is int || value is float || value is bool)
                    variablesState.values[name] = value;
            }
        }
    }

    /// <summary>A small JSON reader and writer for the compiled story and its saved state.</summary>
    internal static class InkJson
    {
        public static object Read(string text)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));
            int pos = 0;
            object value = ReadValue(text, ref pos);
            SkipSpace(text, ref pos);
            if (pos != text.Length)
                throw new FormatException("Unexpected text after JSON value at " + pos);
            return value;
        }

        static void SkipSpace(string s, ref int pos)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos]))
                pos++;
        }

        static object ReadValue(string s, ref int pos)
        {
            SkipSpace(s, ref pos);
            if (pos >= s.Length)
                throw new FormatException("Unexpected end of JSON");
            char c = s[pos];
            if (c == '{')
            {
                Dictionary<string, object> obj = new Dictionary<string, object>();
                pos++;
                SkipSpace(s, ref pos);
                if (pos < s.Length && s[pos] == '}')
                {
                    pos++;
                    return obj;
                }
                while (true)
                {
                    SkipSpace(s, ref pos);
                    string key = ReadString(s, ref pos);
                    SkipSpace(s, ref pos);
                    Expect(s, ref pos, ':');
                    obj[key] = ReadValue(s, ref pos);
                    SkipSpace(s, ref pos);
                    if (pos < s.Length && s[pos] == ',')
                    {
                        pos++;
                        continue;
                    }
                    Expect(s, ref pos, '}');
                    return obj;
                }
            }
            if (c == '[')
            {
                List<object> list = new List<object>();
                pos++;
                SkipSpace(s, ref pos);
                if (pos < s.Length && s[pos] == ']')
                {
                    pos++;
                    return list;
                }
                while (true)
                {
                    list.Add(ReadValue(s, ref pos));
                    SkipSpace(s, ref pos);
                    if (pos < s.Length && s[pos] == ',')
                    {
                        pos++;
                        continue;
                    }
                    Expect(s, ref pos, ']');
                    return list;
                }
            }
            if (c == '"')
                return ReadString(s, ref pos);
            if (Match(s, ref pos, "true"))
                return true;
            if (Match(s, ref pos, "false"))
                return false;
            if (Match(s, ref pos, "null"))
                return null;
            int start = pos;
            while (pos < s.Length && "+-0123456789.eE".IndexOf(s[pos]) >= 0)
                pos++;
            string number = s.Substring(start, pos - start);
            if (number.Length == 0)
                throw new FormatException("Unexpected character '" + c + "' in JSON at " + start);
            if (number.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                return i;
            return float.Parse(number, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static bool Match(string s, ref int pos, string word)
        {
            if (string.CompareOrdinal(s, pos, word, 0, word.Length) != 0)
                return false;
            pos += word.Length;
            return true;
        }

        static void Expect(string s, ref int pos, char c)
        {
            if (pos >= s.Length || s[pos] != c)
                throw new FormatException("Expected '" + c + "' in JSON at " + pos);
            pos++;
        }

        static string ReadString(string s, ref int pos)
        {
            Expect(s, ref pos, '"');
            StringBuilder sb = new StringBuilder();
            while (pos < s.Length)
            {
                char c = s[pos++];
                if (c == '"')
                    return sb.ToString();
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                if (pos >= s.Length)
                    break;
                char e = s[pos++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        sb.Append((char)int.Parse(s.Substring(pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        pos += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("Unterminated string in JSON");
        }

        public static string Write(object value)
        {
            StringBuilder sb = new StringBuilder();
            WriteValue(sb, value);
            return sb.ToString();
        }

        static void WriteValue(StringBuilder sb, object value)
        {
            switch (value)
            {
                case null:
                    sb.Append("null");
                    break;
                case bool b:
                    sb.Append(b ? "true" : "false");
                    break;
                case int i:
                    sb.Append(i.ToString(CultureInfo.InvariantCulture));
                    break;
                case float f:
                    string text = f.ToString("R", CultureInfo.InvariantCulture);
                    sb.Append(text.IndexOfAny(new[] { '.', 'E' }) < 0 ? text + ".0" : text);
                    break;
                case string s:
                    WriteString(sb, s);
                    break;
                case Dictionary<string, object> obj:
                    sb.Append('{');
                    bool first = true;
                    foreach (KeyValuePair<string, object> kv in obj)
                    {
                        if (!first)
                            sb.Append(',');
                        first = false;
                        WriteString(sb, kv.Key);
                        sb.Append(':');
                        WriteValue(sb, kv.Value);
                    }
                    sb.Append('}');
                    break;
                case List<object> list:
                    sb.Append('[');
                    for (int k = 0; k < list.Count; k++)
                    {
                        if (k > 0)
                            sb.Append(',');
                        WriteValue(sb, list[k]);
                    }
                    sb.Append(']');
                    break;
                default:
                    WriteString(sb, Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
            }
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ')
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}

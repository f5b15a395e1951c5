// Stand-in for the ink narrative runtime (namespace Ink.Runtime): runs a story's compiled JSON (the runtime format that ink's compiler writes) as far as the shipped story uses it: containers and their named content, text and line ends, evaluation (values, strings, output, pop), global variables, calls of the functions that the game binds, diverts, choice points with their text, tags, done and end. Visit counts, the story's own functions and tunnels, threads, lists and native operators are not run. Its state (where it is, the variables, the seed) goes to JSON and back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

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
        internal Container target;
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

    /// <summary>A container of the compiled story: its content in order, and the containers that it names.</summary>
    internal sealed class Container
    {
        public readonly List<object> content = new List<object>();
        public readonly Dictionary<string, Container> named = new Dictionary<string, Container>();
        public Container parent;
        public string name;

        /// <summary>A container from its JSON array, whose last element is null or holds its named containers and its name ("#n").</summary>
        public static Container Read(List<object> json, Container parent, string name)
        {
            var container = new Container { parent = parent, name = name };
            for (int i = 0; i < json.Count - 1; i++)
            {
                if (!(json[i] is List<object> inner))
                {
                    container.content.Add(json[i]);
                    continue;
                }
                Container child = Read(inner, container, null);
                container.content.Add(child);
                if (child.name != null)
                    container.named[child.name] = child;
            }
            if (json.Count > 0 && json[json.Count - 1] is Dictionary<string, object> terminator)
            {
                foreach (KeyValuePair<string, object> kv in terminator)
                {
                    if (kv.Value is List<object> inner)
                        container.named[kv.Key] = Read(inner, container, kv.Key);
                    else if (kv.Key == "#n")
                        container.name = (string)kv.Value;
                }
            }
            return container;
        }

        /// <summary>The container's path from the root: each step its name, or its place in its parent's content.</summary>
        public string Path()
        {
            var steps = new List<string>();
            for (Container c = this; c.parent != null; c = c.parent)
                steps.Insert(0, c.name ?? c.parent.content.IndexOf(c).ToString(CultureInfo.InvariantCulture));
            return string.Join(".", steps);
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

        /// <summary>The content that runs next, in its container; none once the flow is done or waits on its choices.</summary>
        internal Container container;
        internal int index;
        internal bool evaluating;
        internal readonly List<object> stack = new List<object>();
        /// <summary>The strings and the tag being written.</summary>
        internal readonly List<StringBuilder> strings = new List<StringBuilder>();
        internal StringBuilder tag;
        internal int storySeed;

        public void SetSeed(int seed)
        {
            storySeed = seed;
        }

        public string ToJson()
        {
            string path = container?.Path();
            Dictionary<string, object> root = new Dictionary<string, object>
            {
                ["variablesState"] = new Dictionary<string, object>(story.variablesState.values),
                ["storySeed"] = storySeed,
                ["currentPath"] = container == null ? null : (path.Length > 0 ? path + "." : "") + index.ToString(CultureInfo.InvariantCulture),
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
                story.Goto(path is string at ? story.Resolve(at, null) : (null, 0));
        }
    }

    public class Story
    {
        public delegate object ExternalFunction(object[] args);

        readonly Dictionary<string, ExternalFunction> externals = new Dictionary<string, ExternalFunction>();
        readonly Container root;
        /// <summary>The line that Continue writes.</summary>
        readonly StringBuilder line = new StringBuilder();
        bool lookingAhead;
        bool lookaheadStopped;

        public Story(string jsonString)
        {
            variablesState = new VariablesState();
            state = new StoryState(this);
            if (!(InkJson.Read(jsonString) is Dictionary<string, object> top) || !top.TryGetValue("root", out object rootJson) || !(rootJson is List<object> rootList))
                throw new StoryException("The story's JSON has no root container");
            root = Container.Read(rootList, null, null);
            // The global variables take their values from the root's "global decl" container.
            if (root.named.TryGetValue("global decl", out Container globals))
            {
                Goto((globals, 0));
                while (canContinue)
                    Step();
            }
        }

        public StoryState state { get; }
        public VariablesState variablesState { get; }
        public bool canContinue => state.container != null;
        public List<Choice> currentChoices { get; } = new List<Choice>();
        public List<string> currentTags { get; } = new List<string>();

        /// <summary>Runs the story to the end of its next line of text, and returns that line (with its tags in currentTags).</summary>
        public string Continue()
        {
            if (!canContinue)
                throw new StoryException("Can't continue - should check canContinue before calling Continue");
            line.Clear();
            currentTags.Clear();
            while (canContinue && (line.Length == 0 || line[line.Length - 1] != '\n'))
                Step();
            if (canContinue)
                LookAhead();
            return Regex.Replace(Regex.Replace(line.ToString(), "[ \t]+", " "), " ?\n ?", "\n").TrimStart(' ');
        }

        /// <summary>
        /// As ink does, the story looks on past a line's end: what follows with no text of its own
        /// (the choices, the flow's end) is taken with the line; a next line's text, or a call of
        /// the game's functions, is undone and left for the next Continue.
        /// </summary>
        void LookAhead()
        {
            StoryState s = state;
            var (container, index, evaluating, tag) = (s.container, s.index, s.evaluating, s.tag);
            List<object> stack = s.stack.ToList();
            List<StringBuilder> strings = s.strings.ToList();
            var values = new Dictionary<string, object>(variablesState.values);
            List<Choice> choices = currentChoices.ToList();
            int tags = currentTags.Count, length = line.Length;
            lookingAhead = true;
            while (canContinue && !lookaheadStopped && line.Length == length)
                Step();
            lookingAhead = false;
            if (!lookaheadStopped && line.Length == length)
                return;
            lookaheadStopped = false;
            (s.container, s.index, s.evaluating, s.tag) = (container, index, evaluating, tag);
            s.stack.Clear();
            s.stack.AddRange(stack);
            s.strings.Clear();
            s.strings.AddRange(strings);
            variablesState.values.Clear();
            foreach (KeyValuePair<string, object> kv in values)
                variablesState.values.Add(kv.Key, kv.Value);
            currentChoices.Clear();
            currentChoices.AddRange(choices);
            currentTags.RemoveRange(tags, currentTags.Count - tags);
            line.Length = length;
        }

        public void ChoosePathString(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("Path is empty", nameof(path));
            state.stack.Clear();
            state.strings.Clear();
            state.tag = null;
            state.evaluating = false;
            currentChoices.Clear();
            currentTags.Clear();
            Goto(Resolve(path, null));
        }

        public void ChooseChoiceIndex(int choiceIdx)
        {
            if (choiceIdx < 0 || choiceIdx >= currentChoices.Count)
                throw new StoryException("choice out of range");
            Container target = currentChoices[choiceIdx].target;
            currentChoices.Clear();
            Goto((target, 0));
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

        /// <summary>The content at a path: from the root, or (leading with a dot) from the container of the object that names it.</summary>
        internal (Container, int) Resolve(string path, Container holder)
        {
            bool relative = path.StartsWith(".", StringComparison.Ordinal);
            string[] steps = (relative ? path.Substring(1) : path).Split('.');
            Container container = relative ? holder : root;
            int index = 0;
            // A relative path's first step up leads from the object to its container.
            for (int i = relative && steps[0] == "^" ? 1 : 0; i < steps.Length; i++)
            {
                if (steps[i] == "^")
                    container = container.parent;
                else if (int.TryParse(steps[i], NumberStyles.None, CultureInfo.InvariantCulture, out int at))
                {
                    if (at < container.content.Count && container.content[at] is Container inner)
                        container = inner;
                    else
                        index = at;
                }
                else if (container.named.TryGetValue(steps[i], out Container named))
                    container = named;
                else
                    throw new StoryException("Story has no content at path '" + path + "'");
            }
            return (container, index);
        }

        /// <summary>The story goes on at the content given; past a container's end, at what follows it in its parent (a named container's end ends the flow).</summary>
        internal void Goto((Container container, int index) at)
        {
            (state.container, state.index) = at;
            while (state.container != null && state.index >= state.container.content.Count)
            {
                Container parent = state.container.parent;
                int place = parent?.content.IndexOf(state.container) ?? -1;
                (state.container, state.index) = (place < 0 ? null : parent, place + 1);
            }
        }

        /// <summary>Runs the next object of the story's content.</summary>
        void Step()
        {
            Container holder = state.container;
            object item = holder.content[state.index];
            if (item is Container inner)
            {
                Goto((inner, 0));
                return;
            }
            Goto((holder, state.index + 1));
            StoryState s = state;
            switch (item)
            {
                case string text when text.StartsWith("^", StringComparison.Ordinal):
                    if (s.evaluating)
                        s.stack.Add(text.Substring(1));
                    else
                        Write(text.Substring(1));
                    break;
                case "\n":
                    // A line ends once it has text.
                    if (s.tag == null && s.strings.Count == 0 && line.Length > 0 && line[line.Length - 1] != '\n')
                        line.Append('\n');
                    break;
                case "ev":
                    s.evaluating = true;
                    break;
                case "/ev":
                    s.evaluating = false;
                    break;
                case "str":
                    s.strings.Add(new StringBuilder());
                    s.evaluating = false;
                    break;
                case "/str":
                    s.stack.Add(s.strings[s.strings.Count - 1].ToString());
                    s.strings.RemoveAt(s.strings.Count - 1);
                    s.evaluating = true;
                    break;
                case "out":
                    Write(Convert.ToString(Pop(), CultureInfo.InvariantCulture));
                    break;
                case "pop":
                    Pop();
                    break;
                case "#":
                    s.tag = new StringBuilder();
                    break;
                case "/#":
                    currentTags.Add(s.tag.ToString().Trim());
                    s.tag = null;
                    break;
                case "done":
                    s.container = null;
                    break;
                case "end":
                    s.container = null;
                    currentChoices.Clear();
                    break;
                case int _:
                case float _:
                case bool _:
                    s.stack.Add(item);
                    break;
                case Dictionary<string, object> command:
                    Run(command, holder);
                    break;
                default:
                    throw new StoryException("The ink stand-in doesn't run '" + item + "'");
            }
        }

        /// <summary>The objects of the format: a divert, a choice point, a call of the game's function, a variable read or set.</summary>
        void Run(Dictionary<string, object> command, Container holder)
        {
            if (command.TryGetValue("->", out object target))
                Goto(Resolve((string)target, holder));
            else if (command.TryGetValue("*", out object chosen))
            {
                // Its flags say which texts the evaluation has made: start content (2) and choice-only content (4).
                int flags = command.TryGetValue("flg", out object flg) ? (int)flg : 0;
                if ((flags & ~6) != 0)
                    throw new StoryException("The ink stand-in keeps no visit counts or conditions for choice flags " + flags);
                string choiceOnly = (flags & 4) != 0 ? (string)Pop() : "";
                string start = (flags & 2) != 0 ? (string)Pop() : "";
                (Container container, _) = Resolve((string)chosen, holder);
                string path = container.Path();
                // The choice's id is stable from launch to launch, for the seen choices that the save keeps.
                int id = unchecked((int)2166136261);
                foreach (char c in path)
                    id = unchecked((id ^ c) * 16777619);
                currentChoices.Add(new Choice { text = (start + choiceOnly).Trim(), index = currentChoices.Count, id = id, choiceId = path, target = container });
            }
            else if (command.TryGetValue("x()", out object function))
            {
                // A look past the line's end stops before the game's function, which runs with the next line.
                if (lookingAhead)
                {
                    lookaheadStopped = true;
                    return;
                }
                if (!externals.TryGetValue((string)function, out ExternalFunction call))
                    throw new StoryException("Missing function binding for external '" + function + "'");
                var args = new object[command.TryGetValue("exArgs", out object count) ? (int)count : 0];
                for (int i = args.Length - 1; i >= 0; i--)
                    args[i] = Pop();
                state.stack.Add(call(args));
            }
            else if (command.TryGetValue("VAR?", out object read))
            {
                if (!variablesState.values.TryGetValue((string)read, out object value))
                    throw new StoryException("Variable not found: " + read);
                state.stack.Add(value);
            }
            else if (command.TryGetValue("VAR=", out object assigned))
                variablesState.values[(string)assigned] = Pop();
            else
                throw new StoryException("The ink stand-in doesn't run " + InkJson.Write(command));
        }

        /// <summary>Text goes to the tag or the string being written, or else into the line (not as its start when it is blank).</summary>
        void Write(string text)
        {
            StoryState s = state;
            if (s.tag != null)
                s.tag.Append(text);
            else if (s.strings.Count > 0)
                s.strings[s.strings.Count - 1].Append(text);
            else if (text.Trim().Length > 0 || line.Length > 0 && line[line.Length - 1] != '\n')
                line.Append(text);
        }

        object Pop()
        {
            List<object> stack = state.stack;
            if (stack.Count == 0)
                throw new StoryException("The story's evaluation stack is empty");
            object value = stack[stack.Count - 1];
            stack.RemoveAt(stack.Count - 1);
            return value;
        }
    }

    /// <summary>The compiled story and its saved state as JSON, read with the engine's JSON parser (its numbers as ink's ints and floats).</summary>
    internal static class InkJson
    {
        public static object Read(string text)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));
            return Plain(new UnityEngine.JsonUtility.Parser(text).ParseDocument());
        }

        static object Plain(object value)
        {
            switch (value)
            {
                case UnityEngine.JsonUtility.JsonNumber number:
                    if (number.Text.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && int.TryParse(number.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                        return i;
                    return float.Parse(number.Text, NumberStyles.Float, CultureInfo.InvariantCulture);
                case List<object> list:
                    for (int k = 0; k < list.Count; k++)
                        list[k] = Plain(list[k]);
                    return list;
                case Dictionary<string, object> obj:
                    foreach (string key in obj.Keys.ToList())
                        obj[key] = Plain(obj[key]);
                    return obj;
                default:
                    return value;
            }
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
                    UnityEngine.JsonUtility.WriteString(sb, s);
                    break;
                case Dictionary<string, object> obj:
                    sb.Append('{');
                    bool first = true;
                    foreach (KeyValuePair<string, object> kv in obj)
                    {
                        if (!first)
                            sb.Append(',');
                        first = false;
                        UnityEngine.JsonUtility.WriteString(sb, kv.Key);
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
                    UnityEngine.JsonUtility.WriteString(sb, Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
            }
        }
    }
}

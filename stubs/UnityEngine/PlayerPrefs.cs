// Stand-in for the Unity engine's PlayerPrefs: kept in memory, written to a file under the persistent data path on Save.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();

        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.txt");

        // Fresh memory, then whatever an earlier run saved under this data path.
        internal static void ResetAll()
        {
            s_values.Clear();
            if (!File.Exists(FilePath))
                return;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                int tab = line.LastIndexOf('\t');
                if (tab > 0 && int.TryParse(line.Substring(tab + 1), out int v))
                    s_values[line.Substring(0, tab).Replace("\\t", "\t").Replace("\\n", "\n").Replace("\\\\", "\\")] = v;
            }
        }

        public static void SetInt(string key, int value) => s_values[key] = value;

        public static int GetInt(string key, int defaultValue = 0) => s_values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;

        public static void Save()
        {
            var lines = new List<string>();
            foreach (var kv in s_values)
                lines.Add(kv.Key.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n") + "\t" + kv.Value);
            File.WriteAllLines(FilePath, lines);
        }
    }
}

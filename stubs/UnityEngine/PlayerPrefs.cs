// Stand-in for the Unity engine's PlayerPrefs (UnityEngine): key/value preferences kept in playerprefs.tsv in the stand-in's data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> Values;

        private static string FilePath
        {
            get { return Path.Combine(Application.DataRoot, "playerprefs.tsv"); }
        }

        private static Dictionary<string, string> Store
        {
            get
            {
                if (Values == null)
                {
                    Values = new Dictionary<string, string>();
                    if (File.Exists(FilePath))
                    {
                        foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                        {
                            int tab = line.IndexOf('\t');
                            if (tab > 0)
                            {
                                Values[Unescape(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
                            }
                        }
                    }
                }
                return Values;
            }
        }

        public static bool HasKey(string key)
        {
            return Store.ContainsKey(key);
        }

        public static int GetInt(string key)
        {
            // Values are stored as text with no type, so a key written by SetString("5") or
            // SetFloat(5) reads back here as 5. Unity keeps each key's type, so reading it as a
            // different type gives the default value.
            return Store.TryGetValue(key, out string text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
        }

        public static float GetFloat(string key)
        {
            return Store.TryGetValue(key, out string text) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : 0f;
        }

        public static string GetString(string key)
        {
            return Store.TryGetValue(key, out string text) ? text : string.Empty;
        }

        public static void SetInt(string key, int value)
        {
            Store[key] = value.ToString(CultureInfo.InvariantCulture);
        }

        public static void SetFloat(string key, float value)
        {
            Store[key] = value.ToString("R", CultureInfo.InvariantCulture);
        }

        public static void SetString(string key, string value)
        {
            Store[key] = value ?? string.Empty;
        }

        public static void Save()
        {
            Directory.CreateDirectory(Application.DataRoot);
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in Store)
            {
                builder.Append(Escape(pair.Key)).Append('\t').Append(Escape(pair.Value)).Append('\n');
            }
            File.WriteAllText(FilePath, builder.ToString(), new UTF8Encoding(false));
        }

        private static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        private static string Unescape(string text)
        {
            StringBuilder builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    i++;
                    char next = text[i];
                    builder.Append(next == 't' ? '\t' : next == 'n' ? '\n' : next == 'r' ? '\r' : next);
                }
                else
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }
    }
}

// Stand-in for I2 Localization's LanguageSourceData (I2.Loc): a table of terms ("Category/Key") with one text per language, filled from and written to tab- or comma-separated rows.
using System;
using System.Collections.Generic;
using System.Text;

namespace I2.Loc
{
    public class LanguageSourceData
    {
        private static readonly string[] VariantSeparators = { "_VARIANT", "_CONDITION" };

        private readonly List<(string Name, string Code)> LanguageList = new List<(string Name, string Code)>();
        private readonly List<string> TermNames = new List<string>();
        private readonly Dictionary<string, Dictionary<string, string>> Terms = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<string>> VariantsByBase = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        internal IReadOnlyList<(string Name, string Code)> Languages => LanguageList;

        internal IReadOnlyList<string> AllTermNames => TermNames;

        /// <summary>
        /// Reads rows whose first row is the header: the first column holds the keys, columns
        /// named Type or Desc are skipped, every other column is a language named "Name" or
        /// "Name [code]". Each key becomes the term "category/key" (just "key" when the category
        /// is empty). Rows with an empty key are skipped.
        /// </summary>
        public void Import_CSV(string Category, List<string[]> CSV, eSpreadsheetUpdateMode UpdateMode)
        {
            if (CSV == null || CSV.Count == 0)
            {
                return;
            }

            string[] header = CSV[0];
            Dictionary<int, string> languageByColumn = new Dictionary<int, string>();
            for (int column = 1; column < header.Length; column++)
            {
                string title = header[column].Trim();
                if (title.Length == 0 || title.Equals("Type", StringComparison.OrdinalIgnoreCase) || title.Equals("Desc", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                languageByColumn[column] = AddLanguage(title);
            }

            for (int row = 1; row < CSV.Count; row++)
            {
                string[] cells = CSV[row];
                string key = cells.Length > 0 ? cells[0].Trim() : "";
                if (key.Length == 0)
                {
                    continue;
                }

                string termName = string.IsNullOrEmpty(Category) ? key : Category + "/" + key;
                if (!Terms.TryGetValue(termName, out Dictionary<string, string> texts))
                {
                    texts = new Dictionary<string, string>(StringComparer.Ordinal);
                    Terms[termName] = texts;
                    TermNames.Add(termName);
                    AddVariant(termName);
                }
                foreach (KeyValuePair<int, string> language in languageByColumn)
                {
                    if (language.Key < cells.Length)
                    {
                        texts[language.Value] = cells[language.Key].TrimEnd('\r');
                    }
                }
            }
        }

        /// <summary>
        /// Writes the terms of one category, keys without the category, as rows joined by "\n"
        /// with the separator between cells: the header (Key, Type, Desc, then each language as
        /// "Name [code]") ending in "\n", then one line per term, each ending in "\n".
        /// </summary>
        public string Export_CSV(string Category, char Separator, bool specializationsAsRows)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("Key").Append(Separator).Append("Type").Append(Separator).Append("Desc");
            foreach ((string Name, string Code) language in LanguageList)
            {
                builder.Append(Separator).Append(string.IsNullOrEmpty(language.Code) ? language.Name : language.Name + " [" + language.Code + "]");
            }
            builder.Append('\n');

            string prefix = string.IsNullOrEmpty(Category) ? "" : Category + "/";
            foreach (string termName in TermNames)
            {
                if (!termName.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }
                builder.Append(termName.Substring(prefix.Length)).Append(Separator).Append("Text").Append(Separator);
                Dictionary<string, string> texts = Terms[termName];
                foreach ((string Name, string Code) language in LanguageList)
                {
                    texts.TryGetValue(language.Name, out string text);
                    builder.Append(Separator).Append(text ?? "");
                }
                builder.Append('\n');
            }
            return builder.ToString();
        }

        internal bool ContainsTerm(string term)
        {
            return term != null && Terms.ContainsKey(term);
        }

        /// <summary>
        /// The term's text in the language; when that text is missing or empty, the text of the
        /// first language that has one.
        /// </summary>
        internal bool TryGetText(string term, string language, out string text)
        {
            text = null;
            if (term == null || !Terms.TryGetValue(term, out Dictionary<string, string> texts))
            {
                return false;
            }
            if (language != null && texts.TryGetValue(language, out text) && !string.IsNullOrEmpty(text))
            {
                return true;
            }
            foreach ((string Name, string Code) other in LanguageList)
            {
                if (texts.TryGetValue(other.Name, out text) && !string.IsNullOrEmpty(text))
                {
                    return true;
                }
            }
            text = "";
            return true;
        }

        /// <summary>
        /// Terms named baseTerm + "_VARIANT..." or baseTerm + "_CONDITION...", in the order they
        /// were added.
        /// </summary>
        internal IReadOnlyList<string> GetVariants(string baseTerm)
        {
            return VariantsByBase.TryGetValue(baseTerm, out List<string> variants) ? variants : (IReadOnlyList<string>)Array.Empty<string>();
        }

        private void AddVariant(string termName)
        {
            int cut = -1;
            foreach (string separator in VariantSeparators)
            {
                int index = termName.IndexOf(separator, StringComparison.Ordinal);
                if (index > 0 && (cut < 0 || index < cut))
                {
                    cut = index;
                }
            }
            if (cut < 0)
            {
                return;
            }
            string baseTerm = termName.Substring(0, cut);
            if (!VariantsByBase.TryGetValue(baseTerm, out List<string> variants))
            {
                variants = new List<string>();
                VariantsByBase[baseTerm] = variants;
            }
            variants.Add(termName);
        }

        private string AddLanguage(string title)
        {
            string name = title;
            string code = "";
            int open = title.LastIndexOf('[');
            int close = title.LastIndexOf(']');
            if (open > 0 && close > open)
            {
                name = title.Substring(0, open).Trim();
                code = title.Substring(open + 1, close - open - 1).Trim();
            }

            for (int i = 0; i < LanguageList.Count; i++)
            {
                if (LanguageList[i].Name == name)
                {
                    if (LanguageList[i].Code.Length == 0 && code.Length > 0)
                    {
                        LanguageList[i] = (name, code);
                    }
                    return name;
                }
            }
            LanguageList.Add((name, code));
            return name;
        }
    }
}

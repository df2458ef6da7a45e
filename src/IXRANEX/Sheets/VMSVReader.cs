/*
 * Turns separated-values text into rows of string cells in a single pass over the characters.
 * ReadFile reads a file as UTF-8 and passes its text to ReadText. ReadText builds each cell in a
 * buffer. It tracks whether it is inside quotes and whether the current cell opened with a quote.
 * A separator closes a cell, and a line break closes both a cell and its row. AddRow keeps a row
 * only if it has real content.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IXRANEX.Sheets
{
    /// <summary>
    /// Reads a separated-values file (TSV by default) into rows of cells. A cell in double quotes
    /// may hold separators, line breaks and doubled quotes.
    /// </summary>
    public class VMSVReader
    {
        /// <summary>
        /// Where the header row is. FIRST_HEADER_0: the first row names the columns and every
        /// following row is data.
        /// </summary>
        public enum EFileFormat
        {
            FIRST_HEADER_0,
        }

        private readonly char Separator;

        public VMSVReader(char separator = '\t')
        {
            Separator = separator;
        }

        /// <summary>
        /// All rows of the file; empty lines are left out.
        /// </summary>
        public List<string[]> ReadFile(string path)
        {
            return ReadText(File.ReadAllText(path, Encoding.UTF8));
        }

        public List<string[]> ReadText(string text)
        {
            List<string[]> rows = new List<string[]>();
            List<string> cells = new List<string>();
            StringBuilder cell = new StringBuilder();
            bool inQuotes = false;
            bool cellWasQuoted = false;

            // Skips a leading byte-order mark U+FEFF so it does not become part of the first
            // header cell.
            int start = text.Length > 0 && text[0] == '\uFEFF' ? 1 : 0;
            for (int i = start; i < text.Length; i++)
            {
                char character = text[i];
                if (inQuotes)
                {
                    if (character == '"')
                    {
                        // A doubled quote inside quotes gives one literal quote and skips the
                        // second. A single quote ends the quoted part, and any text after it up to
                        // the separator is still appended.
                        if (i + 1 < text.Length && text[i + 1] == '"')
                        {
                            cell.Append('"');
                            i++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        cell.Append(character);
                    }
                }
                else if (character == '"' && cell.Length == 0 && !cellWasQuoted)
                {
                    // Reached only for a quote that opens the cell. A quote later in the cell
                    // falls through to the plain append, so a"b stays a"b.
                    inQuotes = true;
                    cellWasQuoted = true;
                }
                else if (character == Separator)
                {
                    cells.Add(cell.ToString());
                    cell.Clear();
                    cellWasQuoted = false;
                }
                else if (character == '\n' || character == '\r')
                {
                    // Treats "\r\n" as one break, so Windows line endings do not add an empty row
                    // after every line.
                    if (character == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        i++;
                    }

                    cells.Add(cell.ToString());
                    cell.Clear();
                    cellWasQuoted = false;
                    AddRow(rows, cells);
                    cells = new List<string>();
                }
                else
                {
                    cell.Append(character);
                }
            }

            // Text that does not end in a line break still gives its last row.
            if (cell.Length > 0 || cells.Count > 0 || cellWasQuoted)
            {
                cells.Add(cell.ToString());
                AddRow(rows, cells);
            }

            return rows;
        }

        /// <summary>
        /// Copies the row only when at least one cell is non-empty, so blank lines and lines such
        /// as "\t\t" are dropped.
        /// </summary>
        private static void AddRow(List<string[]> rows, List<string> cells)
        {
            foreach (string value in cells)
            {
                if (value.Length > 0)
                {
                    rows.Add(cells.ToArray());
                    return;
                }
            }
        }
    }
}

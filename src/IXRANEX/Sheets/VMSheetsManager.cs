using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityQuickSheet;

namespace IXRANEX.Sheets
{
    /// <summary>
    /// Turns worksheets into tuples: the header row names the columns, each following row becomes
    /// one tuple. A column fills the tuple's serialized field "_Column" (or "Column", or
    /// "_EColumn" for an enum). Cell formats: numbers in invariant culture; bools TRUE/FALSE, 1/0
    /// or yes/no; enums by member name; vectors "x,y"; arrays with elements separated by '|' (or
    /// line breaks), where an empty element stays ("a||b" gives "a", "", "b"); nested tuples with
    /// parts separated by ':'. An empty cell keeps the value of the default tuple. A bad cell is
    /// logged with its worksheet, row and column and keeps that value too.
    /// </summary>
    public class VMSheetsManager
    {
        private const char ArraySeparator = '|';
        private const char TuplePartSeparator = ':';
        private const char VectorSeparator = ',';

        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// The tuples of one worksheet. Rows of extraData come first; a loaded row with the ID of
        /// one of them takes its place, and the other loaded rows follow.
        /// </summary>
        public List<T> GetTupleList<T>(string worksheetName, string sheetName, T defaultTuple = null, T[] extraData = null) where T : class
        {
            return GetTupleList_ManySheets(new List<string> { worksheetName }, sheetName, null, VMSVReader.EFileFormat.FIRST_HEADER_0, defaultTuple, extraData);
        }

        /// <summary>
        /// The tuples of several worksheets in the given order, read from tsvFolder, or from the
        /// folder of VMGoogleSheetsManager when it is null.
        /// </summary>
        public List<T> GetTupleList_ManySheets<T>(List<string> worksheetNames, string sheetName, string tsvFolder, VMSVReader.EFileFormat fileFormat, T defaultTuple = null, T[] extraData = null) where T : class
        {
            List<T> loaded = new List<T>();
            foreach (string worksheetName in worksheetNames)
            {
                string path = VMGoogleSheetsManager.GetWorksheetFilePath(worksheetName, tsvFolder);
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException($"Worksheet '{worksheetName}' of sheet '{sheetName}' not found", path);
                }

                List<string[]> rows = new VMSVReader().ReadFile(path);
                loaded.AddRange(ReadTuples(rows, worksheetName, fileFormat, defaultTuple));
            }

            return Merge(extraData, loaded);
        }

        private static List<T> Merge<T>(T[] extraData, List<T> loaded) where T : class
        {
            if (extraData == null || extraData.Length == 0)
            {
                return loaded;
            }

            List<T> result = new List<T>(extraData);
            foreach (T row in loaded)
            {
                string id = (row as IBaseData)?.ID;
                int index = string.IsNullOrEmpty(id) ? -1 : result.FindIndex(existing => (existing as IBaseData)?.ID == id);
                if (index >= 0)
                {
                    result[index] = row;
                }
                else
                {
                    result.Add(row);
                }
            }

            return result;
        }

        private static List<T> ReadTuples<T>(List<string[]> rows, string worksheetName, VMSVReader.EFileFormat fileFormat, T defaultTuple) where T : class
        {
            List<T> result = new List<T>();
            int headerIndex = 0;
            if (rows.Count <= headerIndex)
            {
                return result;
            }

            string[] header = rows[headerIndex];
            FieldInfo[] columnFields = new FieldInfo[header.Length];
            for (int column = 0; column < header.Length; column++)
            {
                string columnName = header[column].Trim();
                if (columnName.Length == 0)
                {
                    continue;
                }

                columnFields[column] = FindField(typeof(T), columnName);
                if (columnFields[column] == null)
                {
                    Debug.LogWarning($"Sheet '{worksheetName}': column '{columnName}' has no field in {typeof(T).Name}; it is skipped.");
                }
            }

            for (int rowIndex = headerIndex + 1; rowIndex < rows.Count; rowIndex++)
            {
                string[] cells = rows[rowIndex];
                T tuple = defaultTuple != null ? CloneTuple(defaultTuple) : (T)Activator.CreateInstance(typeof(T), true);

                for (int column = 0; column < columnFields.Length && column < cells.Length; column++)
                {
                    FieldInfo field = columnFields[column];
                    string cell = cells[column].Trim();
                    if (field == null || cell.Length == 0)
                    {
                        continue;
                    }

                    if (TryParseValue(cell, field.FieldType, out object value))
                    {
                        field.SetValue(tuple, value);
                    }
                    else
                    {
                        // Rows are numbered as in the spreadsheet: the header is row 1.
                        Debug.LogError($"Sheet '{worksheetName}', row {rowIndex + 1}, column '{header[column].Trim()}': cannot read '{cell}' as {field.FieldType.Name}.");
                    }
                }

                result.Add(tuple);
            }

            return result;
        }

        private static FieldInfo FindField(Type type, string columnName)
        {
            List<FieldInfo> fields = GetSerializedFields(type);
            string[] candidates = { "_" + columnName, columnName, "_E" + columnName };
            foreach (StringComparison comparison in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
            {
                foreach (string candidate in candidates)
                {
                    foreach (FieldInfo field in fields)
                    {
                        if (string.Equals(field.Name, candidate, comparison) && (candidate != "_E" + columnName || field.FieldType.IsEnum))
                        {
                            return field;
                        }
                    }
                }
            }

            return null;
        }

        private static List<FieldInfo> GetSerializedFields(Type type)
        {
            List<FieldInfo> fields = new List<FieldInfo>();
            for (Type current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                foreach (FieldInfo field in current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsPublic || field.IsDefined(typeof(SerializeField), true))
                    {
                        fields.Add(field);
                    }
                }
            }

            return fields;
        }

        private static T CloneTuple<T>(T source) where T : class
        {
            T clone = (T)MemberwiseCloneMethod.Invoke(source, null);
            foreach (FieldInfo field in GetSerializedFields(source.GetType()))
            {
                if (field.FieldType.IsArray && field.GetValue(source) is Array array)
                {
                    field.SetValue(clone, array.Clone());
                }
            }

            return clone;
        }

        private static bool TryParseValue(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string))
                {
                    value = text;
                    return true;
                }

                if (type.IsArray)
                {
                    Type elementType = type.GetElementType();
                    string[] parts = text.Split(new[] { ArraySeparator, '\n' });
                    List<string> elements = parts.Select(part => part.Trim()).ToList();
                    Array array = Array.CreateInstance(elementType, elements.Count);
                    for (int i = 0; i < elements.Count; i++)
                    {
                        if (!TryParseValue(elements[i], elementType, out object element))
                        {
                            return false;
                        }

                        array.SetValue(element, i);
                    }

                    value = array;
                    return true;
                }

                if (type.IsEnum)
                {
                    value = Enum.Parse(type, text.Replace('|', ','), true);
                    return true;
                }

                if (type == typeof(bool))
                {
                    switch (text.ToLowerInvariant())
                    {
                        case "true":
                        case "1":
                        case "yes":
                            value = true;
                            return true;
                        case "false":
                        case "0":
                        case "no":
                            value = false;
                            return true;
                        default:
                            return false;
                    }
                }

                if (type == typeof(Vector2) || type == typeof(Vector2Int) || type == typeof(Vector3))
                {
                    float[] components = StripParentheses(text).Split(VectorSeparator)
                        .Select(part => float.Parse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                    if (type == typeof(Vector2) && components.Length == 2)
                    {
                        value = new Vector2(components[0], components[1]);
                        return true;
                    }

                    if (type == typeof(Vector2Int) && components.Length == 2)
                    {
                        value = new Vector2Int((int)components[0], (int)components[1]);
                        return true;
                    }

                    if (type == typeof(Vector3) && components.Length == 3)
                    {
                        value = new Vector3(components[0], components[1], components[2]);
                        return true;
                    }

                    return false;
                }

                if (type.IsPrimitive || type == typeof(decimal))
                {
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                    return true;
                }

                ConstructorInfo partsConstructor = type.GetConstructor(new[] { typeof(string[]) });
                if (partsConstructor != null)
                {
                    string[] parts = StripParentheses(text).Split(TuplePartSeparator).Select(part => part.Trim()).ToArray();
                    value = partsConstructor.Invoke(new object[] { parts });
                    return true;
                }
            }
            catch (Exception)
            {
                value = null;
            }

            return false;
        }

        private static string StripParentheses(string text)
        {
            return text.StartsWith("(") && text.EndsWith(")") ? text.Substring(1, text.Length - 2) : text;
        }
    }
}

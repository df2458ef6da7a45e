using System;
using System.IO;

namespace IXRANEX.Sheets
{
    /// <summary>
    /// Where the sheets are read from: one TSV file per worksheet, named after the worksheet, in
    /// the folder set by SetTSVFilePath. Until a folder is set (or after GetDataFromTSVFile is
    /// cleared) the game's own data folder, "data" beside the program, is used.
    /// </summary>
    public static class VMGoogleSheetsManager
    {
        private const string TSVExtension = ".tsv";
        private const string AdditiveSuffix = "_Additive";
        private const string DefaultDataFolderName = "data";

        private static string TSVFilePath;

        /// <summary>
        /// True while sheets are read from the folder given to SetTSVFilePath.
        /// </summary>
        public static bool GetDataFromTSVFile { get; set; }

        public static void SetTSVFilePath(string path)
        {
            TSVFilePath = path;
            GetDataFromTSVFile = true;
        }

        /// <summary>
        /// The file of a worksheet: "folder/Worksheet.tsv", or "folder/Worksheet_Additive.tsv"
        /// when only that one exists. A given folder overrides the one that was set.
        /// </summary>
        internal static string GetWorksheetFilePath(string worksheetName, string folder = null)
        {
            if (string.IsNullOrEmpty(folder))
            {
                folder = GetDataFromTSVFile && !string.IsNullOrEmpty(TSVFilePath)
                    ? TSVFilePath
                    : Path.Combine(AppContext.BaseDirectory, DefaultDataFolderName);
            }

            string path = Path.Combine(folder, worksheetName + TSVExtension);
            if (!File.Exists(path))
            {
                string additivePath = Path.Combine(folder, worksheetName + AdditiveSuffix + TSVExtension);
                if (File.Exists(additivePath))
                {
                    return additivePath;
                }
            }

            return path;
        }
    }
}

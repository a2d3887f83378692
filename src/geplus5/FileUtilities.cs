using System;
using System.Collections.Generic;
using System.IO;

namespace geplus5
{
    public class FileUtilities
    {
        public static void CreateDirectoryIfNotExists(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Adds each file that exists to found and returns how many of the files are missing.
        /// </summary>
        public static int GetMissingFileCount(List<string> files, ref List<string> found)
        {
            int missing = 0;
            foreach (string file in files)
            {
                if (File.Exists(file))
                    found.Add(file);
                else
                    missing++;
            }
            return missing;
        }

        public static string GetFileExtensionForType(ReportFormat format)
        {
            return format == ReportFormat.Word ? ".docx" : ".txt";
        }
    }
}

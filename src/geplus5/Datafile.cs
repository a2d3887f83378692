using System;
using System.IO;
using System.Linq;

namespace geplus5
{
    /// <summary>
    /// A fixed-width data file; each line is one record.
    /// </summary>
    public class Datafile
    {
        public String filePath;
        public Int32 recordCount;

        public Datafile(String path)
        {
            filePath = path;
            recordCount = 0;
        }

        /// <summary>
        /// Counts the records; false when the file can't be read.
        /// </summary>
        public bool Open()
        {
            try
            {
                recordCount = File.ReadLines(filePath).Count();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

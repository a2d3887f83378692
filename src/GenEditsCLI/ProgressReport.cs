/*
 * Holds one progress snapshot from an edits run: processed and total records, error records,
 * messages and time left.
 */
namespace GenEditsCLI
{
    public class ProgressReport
    {
        public int errorRecords;
        public int processedRecords;
        public int totalRecords;
        public int errors;
        public double timeLeft;

        public ProgressReport()
        {
            totalRecords = processedRecords = errorRecords = errors = 0;
        }
    }
}

/*
 * End-to-end tests that start the built program through ProgramRunner on the example records and
 * configuration, then read back what it wrote: text reports and summaries, Word documents through
 * the OpenXml SDK, and the SQLite error databases kept beside the program. Each test makes its own
 * runner, so its work folder is removed when the test ends, but the databases and the system error
 * log outlive it. The private helpers at the end turn summary lines, document texts and table rows
 * into plain values that the assertions compare.
 */
using System.Data.SQLite;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace GenEditsCLI.Tests
{
    public class EditsRunTests
    {
        /// <summary>
        /// The error databases sit in a folder beside the program, not in a runner's work folder,
        /// so one run's database is still there for the next run.
        /// </summary>
        private static readonly string DatabaseDir = Path.Combine(ProgramRunner.ProgramDir, "EDITS Databases");

        [Fact]
        public void TextRunWritesReportAndSummaryForEachDataFile()
        {
            using var runner = new ProgramRunner();
            // The second data file holds the first four lines of records.txt, so its report must
            // be a subset of the full file's.
            WriteFirstRecords(runner, "first.txt", 4);
            string config = runner.WriteConfig(("ReportFormat", "Text"));

            // Both data files go in one run; the relative "out" resolves against WorkDir because
            // the runner starts the program there.
            string output = runner.Run("-c", config, "-b", "records.txt", "first.txt", "-o", "out");

            Assert.Contains("Running Edits on records...", output);
            Assert.Contains("Running Edits on first...", output);
            string outDir = Path.Combine(runner.WorkDir, "out");
            // Report names are the data file's name without its extension, plus "_report" or
            // "_summary" and the format's extension.
            string report = File.ReadAllText(Path.Combine(outDir, "records_report.txt"));
            Assert.Contains("Records Processed - 12", report);
            Assert.Contains("Record #11", report);
            Assert.Contains("Edit: Primary Site (Blank)", report);
            // Twelve records are processed but record 12 must not be listed, so only records with
            // a failing edit get a section.
            Assert.DoesNotContain("Record #12", report);
            string first = File.ReadAllText(Path.Combine(outDir, "first_report.txt"));
            // The regex collects the record headings in file order; of records 1 to 4, only 3 and
            // 4 may appear, in that order.
            Assert.Equal(new[] { "Record #3", "Record #4" }, Regex.Matches(first, @"Record #\d+").Select(m => m.Value));
            Assert.Contains("Error: Date of Birth must not be blank", first);

            // Columns are errors, error messages, warnings, warning messages, skips and
            // suppressed; Date of Birth fails on 4 of the 12 records.
            Assert.Equal(new[] { 4, 4, 0, 0, 0, 0 }, SummaryCounts(Path.Combine(outDir, "records_summary.txt"))["Date of Birth (Blank)"]);
            var firstSummary = SummaryCounts(Path.Combine(outDir, "first_summary.txt"));
            Assert.Equal(new[] { 2, 2, 0, 0, 0, 0 }, firstSummary["Totals"]);
            // An edit that never failed still has its all-zero row in this summary.
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0 }, firstSummary["Sex (Blank)"]);
        }

        [Fact]
        public void WordRunWritesTheReportFromTheErrorDatabase()
        {
            using var runner = new ProgramRunner();
            // No changes, so the example configuration's own report format is used, and that must
            // produce the .docx checked below.
            string config = runner.WriteConfig();

            string output = runner.Run("-c", config, "-b", "records.txt", "-o", "out");

            Assert.Contains("Edits run status: completed", output);
            Assert.Equal(0, runner.ExitCode);
            string docx = Path.Combine(runner.WorkDir, "out", "records_report.docx");
            using (var doc = WordprocessingDocument.Open(docx, false))
            {
                // The section properties close the body, and every line or page break sits in a run.
                Assert.IsType<SectionProperties>(doc.MainDocumentPart.Document.Body.LastChild);
                // Breaks are searched in the main document and in its one header; Single throws
                // unless there is exactly one header part.
                var breaks = doc.MainDocumentPart.Document.Descendants().Concat(doc.MainDocumentPart.HeaderParts.Single().Header.Descendants());
                Assert.All(breaks.Where(e => e.LocalName == "br"), br => Assert.IsType<Run>(br.Parent));
            }
            // Texts are trimmed so padded labels compare by their words; spaces inside quotes are
            // kept.
            List<string> texts = DocumentTexts(docx).Select(t => t.Trim()).ToList();
            Assert.Contains("Data File - records.txt", texts);
            Assert.Contains("Layout - PATREC", texts);
            Assert.Contains("Records Processed - 12", texts);

            List<string[]> rows = TableRows(docx);
            Assert.Contains(rows, r => r.SequenceEqual(new[] { "Sex (Blank)", "3", "3", "0", "0", "0" }));
            // The totals row comes last and adds the edit rows, 14 errors in all.
            Assert.Equal(new[] { "Totals", "14", "14", "0", "0", "0" }, rows.Last());

            // Ordered by the sorted identifier, Primary Site (blank first), then record number.
            Assert.Equal(new[] { "Record #6", "Record #9", "Record #11", "Record #7", "Record #4", "Record #5", "Record #3" },
                texts.Where(t => t.StartsWith("Record #")));
            // Record 3 sorts last, so everything from its heading to the end is its section plus
            // the end marker.
            List<string> record3 = texts.SkipWhile(t => t != "Record #3").ToList();
            // The blank Patient ID trims down to its bare label among the identifiers, while its
            // field value line keeps the spaces inside the quotes.
            Assert.Equal(new[] { "Record #3", "Patient ID:", "Record Type: 1", "Primary Site: C619", "Edit: Patient ID, Sex (Blank)",
                "Error: Patient ID and Sex must both be given", "Sex: '2'", "Patient ID: '        '", "*** END OF REPORT ***" }, record3);
        }

        [Fact]
        public void SecondRunKeepsTheFirstRunsDatabase()
        {
            using var runner = new ProgramRunner();
            WriteFirstRecords(runner, "first.txt", 4);
            string config = runner.WriteConfig();

            runner.Run("-c", config, "-b", "records.txt", "-o", "out");
            // Same configuration and output folder, so the second run must set the first run's
            // database aside instead of overwriting it.
            runner.Run("-c", config, "-b", "first.txt", "-o", "out");

            // DataFileOf reads which data file each database was made for, so this proves the
            // first run's database was moved, not replaced.
            Assert.Equal("records.txt", DataFileOf(Path.Combine(DatabaseDir, "errors1_prev.db")));
            Assert.Equal("first.txt", DataFileOf(Path.Combine(DatabaseDir, "errors.db")));
        }

        [Fact]
        public void UnknownLayoutIsASystemError()
        {
            using var runner = new ProgramRunner();
            string log = Path.Combine(ProgramRunner.ProgramDir, "system_errors.txt");
            // The log lives beside the program and outlives every runner, so it is cleared first;
            // File.Delete does not throw when the file is absent.
            File.Delete(log);
            string config = runner.WriteConfig(("LayoutTag", "NOSUCH"));

            string output = runner.Run("-c", config, "-b", "records.txt", "-o", "out");

            Assert.Contains("Edits run status: failed with system errors", output);
            Assert.Contains("System errors occurred during edits run.", output);
            Assert.Contains("The record layout 'NOSUCH' was not found in the metafile.", File.ReadAllText(log));
            // A run that fails with system errors must leave no report behind.
            Assert.False(File.Exists(Path.Combine(runner.WorkDir, "out", "records_report.docx")));
        }

        [Fact]
        public void EditOptionsChangeTheSummaryCounts()
        {
            using var runner = new ProgramRunner();
            // SEX01 is suppressed and SITE01 skips empty fields, while Date of Birth keeps the
            // run's defaults.
            string config = runner.WriteConfig(("ReportFormat", "Text"),
                ("EditOptions", "<EditOption EditTag='SEX01' Option='SuppressEdit' /><EditOption EditTag='SITE01' Option='SkipEmpty' />"));

            runner.Run("-c", config, "-b", "records.txt", "-o", "out");

            var summary = SummaryCounts(Path.Combine(runner.WorkDir, "out", "records_summary.txt"));
            // A suppressed edit counts each of the 12 records as suppressed and reports no errors.
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 12 }, summary["Sex (Blank)"]);
            // The three records with a blank Primary Site (6, 9 and 11 in the Word test) become 3
            // skips instead of 3 errors.
            Assert.Equal(new[] { 0, 0, 0, 0, 3, 0 }, summary["Primary Site (Blank)"]);
            Assert.Equal(new[] { 4, 4, 0, 0, 0, 0 }, summary["Date of Birth (Blank)"]);

            // Skipping empty fields for all edits, but not for the one marked NoSkips; the Word
            // summary leaves out the suppressed edit's zero row.
            config = runner.WriteConfig(("SkipEmpty", "true"), ("OmitZeroCountsFromSummary", "true"),
                ("EditOptions", "<EditOption EditTag='SEX01' Option='SuppressEdit' /><EditOption EditTag='SITE01' Option='NoSkips' />"));

            runner.Run("-c", config, "-b", "records.txt", "-o", "out");

            List<string[]> rows = TableRows(Path.Combine(runner.WorkDir, "out", "records_report.docx"));
            Assert.Equal(new[] { "Date of Birth (Blank)", "0", "0", "0", "0", "4" }, rows[2]);
            // With SkipEmpty set for the run, Date of Birth's 4 failures turn into 4 skips, and
            // this edit keeps 3 errors but skips 1.
            Assert.Equal(new[] { "Patient ID, Sex (Blank)", "3", "3", "0", "0", "1" }, rows[3]);
            // NoSkips overrides the run's SkipEmpty, so Primary Site still reports its 3 errors.
            Assert.Equal(new[] { "Primary Site (Blank)", "3", "3", "0", "0", "0" }, rows[4]);
            Assert.DoesNotContain(rows, r => r[0] == "Sex (Blank)");
            // The totals add the rows shown: 3 + 3 errors and 4 + 1 skips.
            Assert.Equal(new[] { "Totals", "6", "6", "0", "0", "5" }, rows.Last());
        }

        private static void WriteFirstRecords(ProgramRunner runner, string name, int count)
        {
            // ReadLines is lazy, but it reads records.txt while a different file is written, so
            // Take(count) keeps exactly the first count lines.
            File.WriteAllLines(Path.Combine(runner.WorkDir, name), File.ReadLines(Path.Combine(runner.WorkDir, "records.txt")).Take(count));
        }

        /// <summary>
        /// Edit name to its counts: errors, error messages, warnings, warning messages, skips, suppressed.
        /// </summary>
        private static Dictionary<string, int[]> SummaryCounts(string path)
        {
            // Only lines ending in six integers match; the lazy name group leaves the padding to
            // \s+, so "Sex (Blank)   3 3 0 0 0 0" gives key "Sex (Blank)" and [3, 3, 0, 0, 0, 0].
            // Headings don't match and are dropped, and a repeated name makes ToDictionary throw.
            return File.ReadLines(path)
                .Select(l => Regex.Match(l, @"^(.*?)\s+(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s+(\d+)$"))
                .Where(m => m.Success)
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups.Values.Skip(2).Select(g => int.Parse(g.Value)).ToArray());
        }

        private static List<string> DocumentTexts(string docx)
        {
            // Only the body's text is read, so header text is never among the results.
            using (var doc = WordprocessingDocument.Open(docx, false))
                return doc.MainDocumentPart.Document.Body.Descendants<Text>().Select(t => t.Text).ToList();
        }

        private static List<string[]> TableRows(string docx)
        {
            // Descendants also reaches rows of nested tables; each row becomes its cells' inner
            // texts in order.
            using (var doc = WordprocessingDocument.Open(docx, false))
                return doc.MainDocumentPart.Document.Body.Descendants<TableRow>()
                    .Select(r => r.Elements<TableCell>().Select(c => c.InnerText).ToArray()).ToList();
        }

        private static string DataFileOf(string database)
        {
            using (var conn = new SQLiteConnection("Data Source=" + database))
            {
                conn.Open();
                // The editrun table is read as key/value pairs; the value stored under "Data File"
                // names the data file of that run.
                using (var cmd = new SQLiteCommand("SELECT value FROM editrun WHERE key = @key", conn))
                {
                    cmd.Parameters.AddWithValue("@key", "Data File");
                    return (string)cmd.ExecuteScalar();
                }
            }
        }
    }
}

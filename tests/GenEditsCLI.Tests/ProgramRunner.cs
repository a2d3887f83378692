/*
 * Fixture for the program tests: each runner builds a fresh metafile database from the example SQL
 * script, copies the example records beside it, writes configurations derived from the example
 * config, and starts the built program with dotnet while capturing both output streams. The
 * assembly attribute turns off xUnit's parallel running.
 */
using System.Data.SQLite;
using System.Diagnostics;
using System.Xml.Linq;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GenEditsCLI.Tests
{
    /// <summary>
    /// Runs the built program as a user does, in a folder of its own that holds the example
    /// metafile. The program keeps its databases and system_errors.txt beside itself, so tests
    /// run one at a time.
    /// </summary>
    public sealed class ProgramRunner : IDisposable
    {
        /// <summary>
        /// The test output folder, where GenEditsCLI.dll is expected and where the program keeps
        /// its databases and log.
        /// </summary>
        public static readonly string ProgramDir = AppContext.BaseDirectory;
        public static readonly string ExampleDir = FindExampleDir();
        /// <summary>
        /// Each runner gets a new temporary folder, removed again by Dispose.
        /// </summary>
        public readonly string WorkDir = Directory.CreateTempSubdirectory("geneditscli").FullName;
        public string MetafilePath => Path.Combine(WorkDir, "sample.smf");
        public int ExitCode;

        public ProgramRunner()
        {
            // Opening SQLite on a path that doesn't exist creates the file, so the script fills an
            // empty database.
            using (var conn = new SQLiteConnection("Data Source=" + MetafilePath))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(File.ReadAllText(Path.Combine(ExampleDir, "sample.sql")), conn))
                    cmd.ExecuteNonQuery();
            }
            File.Copy(Path.Combine(ExampleDir, "records.txt"), Path.Combine(WorkDir, "records.txt"));
        }

        /// <summary>
        /// Writes the example configuration, on this folder's metafile, with the named elements'
        /// contents replaced (text or XML).
        /// </summary>
        public string WriteConfig(params (string element, string content)[] changes)
        {
            XDocument doc = XDocument.Load(Path.Combine(ExampleDir, "config.xml"));
            doc.Root.Element("MetafileName").Value = MetafilePath;
            foreach (var (element, content) in changes)
                doc.Root.Descendants(element).Single().ReplaceNodes(XElement.Parse("<x>" + content + "</x>").Nodes());
            string path = Path.Combine(WorkDir, "config.xml");
            doc.Save(path);
            return path;
        }

        public string Run(params string[] args)
        {
            // Starting in WorkDir lets relative data file and output paths resolve inside this
            // runner's folder.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = WorkDir, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(ProgramDir, "GenEditsCLI.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using (Process p = Process.Start(start))
            {
                // Stderr is drained asynchronously while stdout is read, so neither pipe can fill
                // and stall the child.
                Task<string> error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                // A run longer than 120000 ms, two minutes, fails the test.
                Assert.True(p.WaitForExit(120000), "the program did not finish");
                ExitCode = p.ExitCode;
                // Stderr is appended after stdout so assertions can search both.
                return output + error.Result;
            }
        }

        public void Dispose()
        {
            Directory.Delete(WorkDir, true);
        }

        private static string FindExampleDir()
        {
            // Walks up from the test output folder to the root until a folder has
            // example/sample.sql, and throws if none does.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string example = Path.Combine(dir.FullName, "example");
                if (File.Exists(Path.Combine(example, "sample.sql")))
                    return example;
            }
            throw new DirectoryNotFoundException("example/sample.sql");
        }
    }
}

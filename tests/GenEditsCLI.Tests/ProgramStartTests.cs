/*
 * Tests of the checks the program makes before any edits run: a missing configuration file, a file
 * that is no run configuration, a missing metafile, and a metafile that fails to load. Each test
 * starts the built program on a fresh runner and searches its combined output; some also require a
 * nonzero exit code. When the metafile can't be loaded, no "Running Edits" line may appear, so no
 * data file was processed.
 */
using System.Data.SQLite;

namespace GenEditsCLI.Tests
{
    public class ProgramStartTests
    {
        [Fact]
        public void MissingConfigurationFileIsReported()
        {
            using var runner = new ProgramRunner();
            // The path lies in the runner's folder but nothing is ever written there.
            string config = Path.Combine(runner.WorkDir, "none.xml");

            string output = runner.Run("-c", config, "-b", "records.txt");

            Assert.Contains("Missing configuration file: " + config, output);
            Assert.NotEqual(0, runner.ExitCode);
        }

        [Fact]
        public void FileThatIsNoConfigurationIsReported()
        {
            using var runner = new ProgramRunner();
            string config = Path.Combine(runner.WorkDir, "bad.xml");
            // The root element is not RunConfig, so deserializing fails and RunConfig.Load returns
            // null.
            File.WriteAllText(config, "<Settings><MetafileName>x</MetafileName></Settings>");

            string output = runner.Run("-c", config, "-b", "records.txt");

            Assert.Contains("Failed to load configuration file " + config, output);
        }

        [Fact]
        public void MissingMetafileStopsTheRun()
        {
            using var runner = new ProgramRunner();
            // The configuration names a metafile that was never created.
            string config = runner.WriteConfig(("MetafileName", Path.Combine(runner.WorkDir, "none.smf")));

            string output = runner.Run("-c", config, "-b", "records.txt");

            Assert.Contains("Unable to load specified metafile", output);
            Assert.DoesNotContain("Running Edits", output);
        }

        [Fact]
        public void MetafileThatFailsToLoadStopsTheRun()
        {
            using var runner = new ProgramRunner();
            string config = runner.WriteConfig();
            // The layout lists Patient ID twice.
            using (var conn = new SQLiteConnection("Data Source=" + runner.MetafilePath))
            {
                conn.Open();
                // This is written after WriteConfig because the configuration only names the
                // metafile path; the database is read when the program runs.
                using (var cmd = new SQLiteCommand("INSERT INTO EE_LayoutFieldsPivot VALUES (1, 2, 22)", conn))
                    cmd.ExecuteNonQuery();
            }

            string output = runner.Run("-c", config, "-b", "records.txt");

            // The failing part is listed on the next line, indented two spaces, and
            // Environment.NewLine matches the platform's line ending.
            Assert.Contains("A problem occurred in loading the following metafile constituent objects:" + Environment.NewLine + "  Record layout fields", output);
            Assert.Contains("Unable to load specified metafile", output);
            Assert.DoesNotContain("Running Edits", output);
            Assert.NotEqual(0, runner.ExitCode);

            // A file that is no database fails at the engine's initialisation, before any part is read.
            File.WriteAllText(runner.MetafilePath, "not a metafile");

            output = runner.Run("-c", config, "-b", "records.txt");

            Assert.Contains("Unable to load specified metafile", output);
            // No part-level message may appear here, since no part was ever read.
            Assert.DoesNotContain("A problem occurred", output);
            Assert.DoesNotContain("Running Edits", output);
        }
    }
}

namespace GenEditsCLI.Tests
{
    public class ProgramStartTests
    {
        [Fact]
        public void MissingConfigurationFileIsReported()
        {
            using var runner = new ProgramRunner();
            string config = Path.Combine(runner.WorkDir, "none.xml");

            string output = runner.Run("-c", config, "-b", "records.txt");

            Assert.Contains("Missing configuration file: " + config, output);
        }

        [Fact]
        public void FileThatIsNoConfigurationIsReported()
        {
            using var runner = new ProgramRunner();
            string config = Path.Combine(runner.WorkDir, "bad.xml");
            File.WriteAllText(config, "<Settings><MetafileName>x</MetafileName></Settings>");

            string output = runner.Run("-c", config, "-b", "records.txt");

            Assert.Contains("Failed to load configuration file " + config, output);
        }

        [Fact]
        public void MissingMetafileStopsTheRun()
        {
            using var runner = new ProgramRunner();
            string config = runner.WriteConfig(("MetafileName", Path.Combine(runner.WorkDir, "none.smf")));

            string output = runner.Run("-c", config, "-b", "records.txt");

            Assert.Contains("Unable to load specified metafile", output);
            Assert.DoesNotContain("Running Edits", output);
        }
    }
}

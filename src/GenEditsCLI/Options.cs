using System.Collections.Generic;
using CommandLine;

namespace GenEditsCLI
{
    /// <summary>
    /// Command-line options: the run configuration, the data files to run it on, where the
    /// reports go and how much is displayed.
    /// </summary>
    public class Options
    {
        [Option('c', "configuration", Required = true, HelpText = "Run configuration file (XML).")]
        public string Configuration { get; set; }

        [Option('b', "bundle", Required = true, Min = 1, HelpText = "Data files to run the edits on.")]
        public IEnumerable<string> BundleFile { get; set; }

        [Option('o', "output", Default = "", HelpText = "Directory for the reports; defaults to the program's directory.")]
        public string OutputDirectory { get; set; }

        [Option('d', "display", Default = 0, HelpText = "Report display level.")]
        public int DisplayReports { get; set; }
    }
}

/*
 * Command-line runner for GenEDITS edits over a set of datafiles. Main parses the options, and
 * RunOptionsAndReturnExitCode loads the run configuration and optional metafile, then starts the
 * native GenEDITS library. It builds one skip-flag integer and a flat list of per-edit options,
 * then handles each datafile in turn. For each one it rotates the error databases, calls RunEDITS,
 * reads back the run status, writes a Word report from errors.db if that format is chosen, and
 * dumps library error messages to system_errors.txt. A single progress delegate is handed to
 * native code as a function pointer and stays alive across all runs.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using geplus5;
using System.Reflection;
using CommandLine;

namespace GenEditsCLI
{
    class Program
    {
        static int Main(string[] args)
        {
            int exitCode = 0;
            // On a parse failure HandleParseError does nothing, so exitCode keeps its initial 0
            // and the process exits with 0.
            Parser.Default.ParseArguments<Options>(args)
                .WithParsed<Options>(opts => exitCode = RunOptionsAndReturnExitCode(opts))
                .WithNotParsed<Options>((errs => HandleParseError(errs)));
            return exitCode;
        }

        static int RunOptionsAndReturnExitCode(Options options)
        {
            bool fConfigurationExists = File.Exists(options.Configuration);
            int verbosity = options.DisplayReports;
            bool fRunAborted = false;
            string exeFilepath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            List<string> datafiles = new List<string>();

            // Determine the output directory -- defaults to the directory of the executable
            string outputDirectory = options.OutputDirectory;

            // An empty or all-whitespace output directory falls back to the folder holding this
            // executable.
            if (string.IsNullOrEmpty(outputDirectory.Trim()))
                outputDirectory = exeFilepath; 

            FileUtilities.CreateDirectoryIfNotExists(outputDirectory);

            if (fConfigurationExists)
            {
                // datafiles is filled only here, through the ref argument, so the edit loop below
                // runs over whatever this call adds from the bundle list.
                FileUtilities.GetMissingFileCount(options.BundleFile.ToList(), ref datafiles);
            }
            else
            {
                Console.WriteLine(String.Format("Missing configuration file: {0}", options.Configuration));
                return -1;
            } 

            RunConfig config = RunConfig.Load(options.Configuration);
            if (config != null)
            {
                Metafile mf = new Metafile();
                mf.FileName = config.MetafileName;

                // An empty metafile name skips loading, but a name that fails to load stops the
                // whole run with -1.
                if (mf.FileName != "")
                    if (!mf.Load())
                    { 
                        Console.WriteLine("Unable to load specified metafile due to errors.  GenEDITS Plus cannot continue loading the configuration.");
                        return -1;
                    }

                // The extension is reused below to build each datafile's report and summary file
                // names.
                string ext = FileUtilities.GetFileExtensionForType(config.reportOptions.ReportFormat);
                string libraryVersion = String.Empty;
                string geplusVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

                try
                {
                    // A failure here is only printed, and libraryVersion stays empty in the banner
                    // line.
                    libraryVersion = Marshal.PtrToStringAnsi(GenEDITSDll_Interop.GetLibraryVersion());
                }
                catch (Exception ex)
                {
                    Console.WriteLine(String.Format("Unable to determine GenEDITS.dll version: {0}", ex.Message));
                }

                Console.WriteLine("GenEDITS Plus 5 version " + geplusVersion + "   Library version " + libraryVersion);

                try
                {
                    // Both a -1 return and an exception from loading the library end the run with
                    // -1 before any datafile is touched.
                    if (GenEDITSDll_Interop.Initialize_API() == -1)
                    {
                        Console.WriteLine("Unable to load GenEDITS library.  Run EDITS functionality is disabled.");
                        return -1;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Unable to load GenEDITS library.");
                    return -1;
                }

                // This delegate must outlive every RunEDITS call, because native code holds only
                // the raw pointer. GC.KeepAlive at the end of the block keeps the collector from
                // reclaiming it while the loop runs.
                GenEDITS_RunEditsCallback progressCallback = new GenEDITS_RunEditsCallback(GenEditsReportProgressCallback);
                IntPtr functionPointer = Marshal.GetFunctionPointerForDelegate(progressCallback);

                // Determine settings
                int skipOpts = 0;
                // The settings are bit flags summed into one integer: 1 skips empty edits, 2 skips
                // failed edits and 128 suppresses warnings. For example, SkipEmpty plus
                // SuppressWarnings gives 129.
                if (config.SkipEmpty)
                    skipOpts++;
                if (config.SkipFailed)
                    skipOpts += 2;
                if (config.SuppressWarnings)
                    skipOpts += 128;

                // Build the edit options
                List<GenEDITSDll_EditOption> editOptions = new List<GenEDITSDll_EditOption>();
                Dictionary<string, EditOption> editOpts_dict = config.GetEditOptions();

                // One option entry is produced for every pair of edit tag and edit set tag. For
                // example, 3 edit tags and 2 edit sets give 6 entries.
                foreach (string editTag in editOpts_dict.Keys)
                {
                    EditOption editOption = EditOption.UseGlobalOption;
                    GenEDITSDll_EditOption option = new GenEDITSDll_EditOption();

                    // The key comes from the dictionary's own Keys, so the lookup always finds a
                    // value.
                    editOpts_dict.TryGetValue(editTag, out editOption);

                    foreach (string editSetTag in config.GetEditSetTags())
                    {

                        option.editSetTag = editSetTag;
                        option.editTag = editTag;
                        // The same option variable is reused for each edit set, so all four flags
                        // are cleared before the current edit option's flags are set.
                        option.noSkipsOverride = option.skipIfEmpty = option.skipIfFailed = option.suppressEdit = 0;

                        // SkipEmptyAndFailed matches both this check and the next, so it sets
                        // skipIfEmpty and skipIfFailed together.
                        if (editOption == EditOption.SkipEmpty || editOption == EditOption.SkipEmptyAndFailed)
                            option.skipIfEmpty = 1;

                        if (editOption == EditOption.SkipFailed || editOption == EditOption.SkipEmptyAndFailed)
                            option.skipIfFailed = 1;

                        if (editOption == EditOption.SuppressEdit)
                            option.suppressEdit = 1;
                        if (editOption == EditOption.NoSkips)
                            option.noSkipsOverride = 1;

                        editOptions.Add(option);
                    }
                }

                // Run the edits on each datafile
                foreach (string datafile in datafiles)
                {
                    Datafile dataset = new Datafile(datafile);

                    if (dataset.Open())
                    {

                        string datafileName = System.IO.Path.GetFileNameWithoutExtension(dataset.filePath);

                        Console.WriteLine(string.Format("Running Edits on {0}...", datafileName));

                        // generate the report and summary file paths
                        if (dataset != null)
                        {
                            // The names follow the pattern "<datafile name>_report" + ext and
                            // "<datafile name>_summary" + ext in the output directory. For
                            // example, "cases.txt" gives "cases_report" + ext. They are set before
                            // the conversion below, so anything it copies from
                            // config.reportOptions already carries this datafile's names.
                            config.reportOptions.ReportFileName = Path.Combine(outputDirectory, datafileName + "_report" + ext);
                            config.reportOptions.SummaryFileName = Path.Combine(outputDirectory, datafileName + "_summary" + ext);
                        }

                        // Setup the report options
                        GenEDITSDll_ReportOption reportOptions = new GenEDITSDll_ReportOption();
                        config.reportOptions.ConvertToGenEDITSDLLReportOptions(ref reportOptions);

                        // Initialize the status of the edits run
                        int runStatus = -1;

                        try
                        {
                            int start_rec = 0;
                            // The record range is inclusive and zero-based, so end_rec is the
                            // count minus one. A 500-record file runs records 0 through 499.
                            int end_rec = dataset.recordCount;

                            end_rec--;

                            int detailedErrorLimit = 0;

                            // The databases live in "EDITS Databases" beside the entry assembly.
                            // The same errors.db path is later read for the Word report.
                            string errDatabase_Dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                            errDatabase_Dir = Path.Combine(errDatabase_Dir, "EDITS Databases");

                            string errDatabase_current = Path.Combine(errDatabase_Dir, "errors.db");
                            string errDatabase_1 = Path.Combine(errDatabase_Dir, "errors1_prev.db");
                            string errDatabase_2 = Path.Combine(errDatabase_Dir, "errors2_prev.db");
                            string errDatabase_3 = Path.Combine(errDatabase_Dir, "errors3_prev.db");
                            string errDatabase_4 = Path.Combine(errDatabase_Dir, "errors4_prev.db");
                            string errDatabase_5 = Path.Combine(errDatabase_Dir, "errors5_prev.db");

                            try
                            {
                                // Up to five earlier databases are kept. The oldest is deleted
                                // first, then each file moves up one slot, working from the oldest
                                // down to errors.db. That order means File.Move never lands on a
                                // file that still exists, which would make it throw. Rotation is
                                // skipped when the folder does not exist.
                                if (Directory.Exists(errDatabase_Dir))
                                {
                                    if (File.Exists(errDatabase_5))
                                        File.Delete(errDatabase_5);

                                    if (File.Exists(errDatabase_4))
                                        File.Move(errDatabase_4, errDatabase_5);

                                    if (File.Exists(errDatabase_3))
                                        File.Move(errDatabase_3, errDatabase_4);

                                    if (File.Exists(errDatabase_2))
                                        File.Move(errDatabase_2, errDatabase_3);

                                    if (File.Exists(errDatabase_1))
                                        File.Move(errDatabase_1, errDatabase_2);

                                    if (File.Exists(errDatabase_current))
                                        File.Move(errDatabase_current, errDatabase_1);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure while rotating, such as a locked file, is rethrown
                                // with this message and stops all remaining datafiles through the
                                // outer rethrow.
                                throw new Exception("EDITS could not be run because a database file is already in use.", ex);
                            }

                            // set report style to avoid error
                            if (config.reportOptions.ReportFormat == geplus5.ReportFormat.Word)
                                reportOptions.reportStyle = -1;

                            // Each array is passed with its element count, and the run covers
                            // records start_rec through end_rec.
                            GenEDITSDll_Interop.RunEDITS(config.FileName, datafile, mf.WorkspaceFileName,
                                mf.FileName, config.LayoutTag, config.GetEditSetTags().ToArray(),
                                config.GetEditSetTags().Count(), config.GetReportIdentifiers().ToArray(),
                                config.GetReportIdentifiers().Count(), config.GetSortedIdentifiers().ToArray(),
                                config.GetSortedIdentifiers().Count(), skipOpts, editOptions.ToArray(),
                                editOptions.Count(), start_rec, end_rec, config.ReportCountsOnly,
                                detailedErrorLimit, reportOptions, functionPointer);

                            runStatus = -1;

                            try
                            {
                                // If reading the status throws, runStatus stays -1, which is
                                // treated as a system-error status below.
                                runStatus = GenEDITSDll_Interop.GetEDITSRunStatus();
                            }
                            catch (Exception ex) { }

                            Console.WriteLine(EditProcessUtilities.GetRunStatusFromCode(runStatus));

                            // now generate the error report
                            if (!fRunAborted) // run was not cancelled and EDITS did not crash
                            {
                                // Statuses 4 and -1 are the same values that trigger the
                                // system-error message further down, so no Word report is written
                                // for them.
                                if (runStatus != 4 && runStatus != -1)
                                    if (config.reportOptions.ReportFormat == ReportFormat.Word)
                                    {
                                        // generate the report based on the database 
                                        WordEditsReport word_report = new WordEditsReport();
                                        List<ErrorObject> error_messages = new List<ErrorObject>();

                                        word_report.WriteEditsWordReport(new List<string>(),
                                            errDatabase_current,  // errors.db path
                                            config.reportOptions.ReportFileName,   // file to save to
                                            config.reportOptions.Title,     // EDITS Results
                                            config.reportOptions.Subtitle,      // Subtitle
                                            start_rec, end_rec, config.reportOptions.WriteMain,
                                            config.reportOptions.WriteSummary, config.reportOptions.OmitZeroCountsFromSummary,
                                            ref error_messages);
                                        // Messages that the report writer collected into
                                        // error_messages are only printed to the console.
                                        foreach (ErrorObject message in error_messages)
                                        {
                                            Console.WriteLine(message.errorMessage);
                                        } 
                                    }
                            }

                            int numErrors = 0;

                            try
                            {
                                // If the count cannot be read, numErrors stays 0, so no log file
                                // is written for this datafile.
                                numErrors = GenEDITSDll_Interop.GetErrorMessageCount();
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "A problem occurred in retrieving the error message count from GenEDITS.dll.");
                            }

                            String message_to_show = "";

                            if (runStatus == -1 || runStatus == 4)
                            {
                                message_to_show = "System errors occurred during edits run.";
                            }

                            if (numErrors > 0)
                            {
                                // A 10000-byte ANSI buffer that receives each message; the 9999
                                // limit leaves room for the terminator.
                                IntPtr buffer = Marshal.StringToHGlobalAnsi(new string(' ', 10000));

                                // The log sits beside the entry assembly and is overwritten for
                                // every datafile that has errors, so only the latest datafile's
                                // messages remain.
                                using (StreamWriter sw = new StreamWriter(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "system_errors.txt")))
                                {
                                    for (int i = 0; i < numErrors; i++)
                                    {
                                        // Each message is copied into the same buffer, which is
                                        // then read back as an ANSI string before the next index
                                        // overwrites it.
                                        GenEDITSDll_Interop.GetErrorMessage(i, buffer, 9999);
                                        string errorMessage = Marshal.PtrToStringAnsi(buffer);

                                        sw.WriteLine(errorMessage);
                                    }
                                }
                                // The buffer is freed only after the writer has closed.
                                Marshal.FreeHGlobal(buffer);

                                message_to_show += Environment.NewLine + Environment.NewLine + "Please check the log file 'system_errors.txt' for more details.";
                            }

                            if (message_to_show != "")
                                Console.WriteLine(message_to_show, "Error");
                        }
                        catch (Exception ex)
                        {
                            // Rethrowing ends the datafile loop and carries the exception out of
                            // RunOptionsAndReturnExitCode.
                            fRunAborted = true;
                            throw;
                        }
                    }
                    else
                        Console.WriteLine(string.Format("Failed to open datafile: {0}", datafile));

                    // A blank line separates the output of each datafile, whether it opened or
                    // not.
                    Console.WriteLine(Environment.NewLine);
                }

                GC.KeepAlive(progressCallback);
            }
            else
            {
                Console.WriteLine(string.Format("Failed to load configuration file {0}", options.Configuration ));
                return -1;
            }

            // The code returns 0 even when datafiles failed to open or runs ended with errors.
            // Only setup failures return -1.
            return 0;
        }

        static void HandleParseError(IEnumerable<Error> errs)
        {
        }

        /// <summary>
        /// The signature matches GenEDITS_RunEditsCallback, because native code calls it through
        /// the pointer. Each call copies the counters into a fresh ProgressReport.
        /// </summary>
        static void GenEditsReportProgressCallback(IntPtr owner, int record_number, int num_records_in_file, int total_error_records, int total_error_messages, double timeRemaining)
        {
            ProgressReport pr = new ProgressReport();
            pr.processedRecords = record_number;
            pr.totalRecords = num_records_in_file;
            pr.errorRecords = total_error_records;
            pr.errors = total_error_messages;
            pr.timeLeft = timeRemaining;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace geplus5
{
    /// <summary>
    /// A run configuration, read from an XML file: the metafile, the layout and edit sets to run,
    /// the identifying fields, the skip settings, per-edit options and the report options.
    /// </summary>
    [XmlRoot("RunConfig")]
    public class RunConfig
    {
        /// <summary>
        /// The path the configuration was loaded from; not part of the file.
        /// </summary>
        [XmlIgnore]
        public String FileName = "";
        public String MetafileName = "";
        public String LayoutTag = "";
        public bool SkipEmpty;
        public bool SkipFailed;
        public bool SuppressWarnings;
        public bool ReportCountsOnly;
        [XmlArrayItem("EditSetTag")]
        public List<String> EditSetTags = new List<String>();
        /// <summary>
        /// Field numbers the failing records are ordered by.
        /// </summary>
        [XmlArrayItem("FieldNumber")]
        public List<Int32> SortedIdentifiers = new List<Int32>();
        /// <summary>
        /// Field numbers shown with each failing record.
        /// </summary>
        [XmlArrayItem("FieldNumber")]
        public List<Int32> ReportIdentifiers = new List<Int32>();
        [XmlArrayItem("EditOption")]
        public List<EditOptionSetting> EditOptions = new List<EditOptionSetting>();
        public ReportOptions reportOptions = new ReportOptions();

        /// <summary>
        /// Returns null when the file can't be read or does not hold a run configuration.
        /// </summary>
        public static RunConfig Load(string path)
        {
            try
            {
                using (FileStream fs = File.OpenRead(path))
                {
                    RunConfig config = (RunConfig)new XmlSerializer(typeof(RunConfig)).Deserialize(fs);
                    config.FileName = path;
                    return config;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public List<String> GetEditSetTags()
        {
            return EditSetTags;
        }

        public List<Int32> GetSortedIdentifiers()
        {
            return SortedIdentifiers;
        }

        public List<Int32> GetReportIdentifiers()
        {
            return ReportIdentifiers;
        }

        /// <summary>
        /// The per-edit options keyed by edit tag; a tag listed twice keeps its last option.
        /// </summary>
        public Dictionary<String, EditOption> GetEditOptions()
        {
            Dictionary<String, EditOption> options = new Dictionary<String, EditOption>();
            foreach (EditOptionSetting setting in EditOptions)
                options[setting.EditTag] = setting.Option;
            return options;
        }
    }

    /// <summary>
    /// The option of one edit, by tag, as written in the configuration file.
    /// </summary>
    public class EditOptionSetting
    {
        [XmlAttribute]
        public String EditTag = "";
        [XmlAttribute]
        public EditOption Option;
    }

    /// <summary>
    /// Report settings of a run; the file names are set by the program for each data file.
    /// </summary>
    public class ReportOptions
    {
        public ReportFormat ReportFormat = ReportFormat.Text;
        public String ReportFileName = "";
        public String SummaryFileName = "";
        public String Title = "";
        public String Subtitle = "";
        public bool WriteMain = true;
        public bool WriteSummary = true;
        public bool OmitZeroCountsFromSummary;

        /// <summary>
        /// Fills the native report options; the fields with no setting here stay zero.
        /// </summary>
        public void ConvertToGenEDITSDLLReportOptions(ref GenEDITSDll_ReportOption reportOption)
        {
            reportOption.reportFileName = ReportFileName;
            reportOption.summaryFileName = SummaryFileName;
            reportOption.title = Title;
            reportOption.subtitle = Subtitle;
            reportOption.reportFormat = (int)ReportFormat;
            reportOption.omitZeroCountsFromSummary = OmitZeroCountsFromSummary;
        }
    }
}

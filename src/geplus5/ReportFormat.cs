/*
 * Names two report output formats; Text, valued zero, is the default.
 */
using CommandLine;
using System.Reflection.Emit;
using System.Xml.Serialization;

namespace geplus5
{
    public enum ReportFormat
    {
        Text,
        Word,
    }
}

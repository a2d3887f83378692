/*
 * Declares interop types for a native edits library: C-layout structs for edit and report options,
 * a cdecl progress callback, and an edit option enum.
 */
using System;
using System.Runtime.InteropServices;

namespace geplus5
{
    /// <summary>
    /// Sequential layout keeps the declared field order, so that order must match the native
    /// struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GenEDITSDll_EditOption
    {
        [MarshalAs(UnmanagedType.LPStr)] public string editSetTag;
        [MarshalAs(UnmanagedType.LPStr)] public string editTag; // specific edit tag to set options on
        public int suppressEdit;
        public int skipIfEmpty;
        public int skipIfFailed;
        public int noSkipsOverride;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GenEDITSDll_ReportOption
    {
        [MarshalAs(UnmanagedType.LPStr)] public string reportFileName;
        [MarshalAs(UnmanagedType.LPStr)] public string summaryFileName;
        [MarshalAs(UnmanagedType.LPStr)] public string title;
        [MarshalAs(UnmanagedType.LPStr)] public string subtitle;
        public int reportFormat;
        public int reportStyle;
        public int linesPerPage;
        public int startRecord;
        public int endRecord;
        /// <summary>
        /// A bool in this struct marshals by default as a four-byte Win32 BOOL.
        /// </summary>
        public bool omitZeroCountsFromSummary;
    }

    /// <summary>
    /// A delegate handed to native code must stay referenced for as long as native code may call
    /// it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void GenEDITS_RunEditsCallback(
        System.IntPtr owner,
        int record_number, 
        int num_records_in_file, 
        int total_error_records, 
        int total_error_messages, 
        double timeRemaining
    );

    public enum EditOption
    {
        /// <summary>
        /// UseGlobalOption has value zero, so it is the enum's default.
        /// </summary>
        UseGlobalOption,
        SuppressEdit,
        SkipEmpty,
        SkipFailed,
        SkipEmptyAndFailed,
        NoSkips
    }
}

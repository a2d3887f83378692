/*
 * Declares the entry points of the native GenEDITS.dll for the rest of the program. Required
 * initialization is done first, then RunEDITS, which can be polled or halted while it runs.
 * Afterwards error messages are read by index, the report is written, and the library is
 * uninitialized. String parameters marked LPStr are marshalled as ANSI. RunEDITS takes each array
 * with a separate count, and omitZeroCounts is passed as a one-byte bool.
 */
using System;
using System.Runtime.InteropServices;

namespace geplus5
{
    /// <summary>
    /// Only static extern declarations; each call goes straight to the DLL with no managed state in
    /// between.
    /// </summary>
    public class GenEDITSDll_Interop
    {
        // Required initialize method
        [DllImport("GenEDITS.dll", EntryPoint = "Initialize_API")]
        public static extern Int32 Initialize_API();

        // Required unitialize method
        [DllImport("GenEDITS.dll", EntryPoint = "Uninitialize_API")]
        public static extern int Uninitialize_API();

        // Run edits method
        [DllImport("GenEDITS.dll", EntryPoint = "RunEDITS")]
        public static extern Int32 RunEDITS(
            [In()] [MarshalAs(UnmanagedType.LPStr)] String configFileName,
            [In()] [MarshalAs(UnmanagedType.LPStr)] String dataFile,
            [In()] [MarshalAs(UnmanagedType.LPStr)] String metafileSourceName,
            [In()] [MarshalAs(UnmanagedType.LPStr)] String metafileDisplayName,
            [In()] [MarshalAs(UnmanagedType.LPStr)] String layoutTag,
            String[] editsetTags,
            Int32 numEditSets,
            Int32[] recordIdentifierFieldTags,
            Int32 numRecordIdentifiers,
            Int32[] sortedIdentifierFieldTags,
            Int32 numSortedIdentifiers,
            Int32 global_edit_options,
            GenEDITSDll_EditOption[] editOptions,
            Int32 numEditOptions,
            Int32 startRecord,
            Int32 endRecord,
            [MarshalAs(UnmanagedType.I1)]
            Boolean omitZeroCounts,
            Int32 detailedErrorLimit,
            GenEDITSDll_ReportOption reportOption,
            IntPtr callback_func);

        // Get status method
        [DllImport("GenEDITS.dll", EntryPoint = "GetEDITSRunStatus")]
        public static extern Int32 GetEDITSRunStatus();

        // Halt method
        [DllImport("GenEDITS.dll", EntryPoint = "HaltEDITS")]
        public static extern void HaltEDITS();

        /// <summary>
        /// The IntPtr return is not converted or freed by the marshaller; the caller reads it, for
        /// example with Marshal.PtrToStringAnsi.
        /// </summary>
        [DllImport("GenEDITS.dll", EntryPoint = "GetLibraryVersion")]
        public static extern IntPtr GetLibraryVersion();

        // Reporting: Get number of errors
        [DllImport("GenEDITS.dll", EntryPoint = "GetErrorMessageCount")]
        public static extern Int32 GetErrorMessageCount();

        // Reporting: Get specific error by index
        [DllImport("GenEDITS.dll", EntryPoint = "GetErrorMessage")]
        public static extern Int32 GetErrorMessage(Int32 index, IntPtr buffer, Int32 buffer_length);

        // write error db report
        [DllImport("GenEDITS.dll", EntryPoint = "WriteEditsReport")]
        public static extern int WriteEditsReport([In()] [MarshalAs(UnmanagedType.LPStr)] String dbFileName,
            GenEDITSDll_ReportOption reportOption);
    }
}

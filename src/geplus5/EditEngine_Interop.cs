using System;
using System.Runtime.InteropServices;

namespace geplus5
{
    /// <summary>
    /// Bindings to the native metafile engine; strings go as ANSI, every call returns 0 for
    /// success, and cursors are addressed by metafile id and cursor name.
    /// </summary>
    public class EditEngine_Interop
    {
        // Opens a metafile, handing back its id and writing its name into buffer
        [DllImport("EditEngine.dll", EntryPoint = "Edit_Initialize")]
        public static extern Int32 Edit_Initialize(ref Int32 metafileID,
            [In()] [MarshalAs(UnmanagedType.LPStr)] String fileName,
            IntPtr buffer, Int32 mode, ref Int32 msgNum);

        [DllImport("EditEngine.dll", EntryPoint = "Ew_BeginTrans")]
        public static extern Int32 Ew_BeginTrans(Int32 metafileID);

        [DllImport("EditEngine.dll", EntryPoint = "Ew_CommitTrans")]
        public static extern Int32 Ew_CommitTrans(Int32 metafileID);

        // Runs the query under the cursor name, positioned on its first row
        [DllImport("EditEngine.dll", EntryPoint = "Edit_OpenCursor")]
        public static extern Int32 Edit_OpenCursor(Int32 metafileID,
            [In()] [MarshalAs(UnmanagedType.LPStr)] String cursorName,
            [In()] [MarshalAs(UnmanagedType.LPStr)] String sql);

        [DllImport("EditEngine.dll", EntryPoint = "Edit_CursorRowCount")]
        public static extern Int32 Edit_CursorRowCount(Int32 metafileID,
            [In()] [MarshalAs(UnmanagedType.LPStr)] String cursorName, ref Int32 rowCount);

        [DllImport("EditEngine.dll", EntryPoint = "Edit_CursorNext")]
        public static extern Int32 Edit_CursorNext(Int32 metafileID,
            [In()] [MarshalAs(UnmanagedType.LPStr)] String cursorName);

        [DllImport("EditEngine.dll", EntryPoint = "Edit_CloseCursor")]
        public static extern Int32 Edit_CloseCursor(Int32 metafileID,
            [In()] [MarshalAs(UnmanagedType.LPStr)] String cursorName);

        // Copies the current row's column value as text, cut to length - 1 bytes and terminated
        [DllImport("EditEngine.dll", EntryPoint = "Edit_GetCursorDataByName")]
        public static extern Int32 Edit_GetCursorDataByName(Int32 metafileID,
            [In()] [MarshalAs(UnmanagedType.LPStr)] String cursorName,
            [In()] [MarshalAs(UnmanagedType.LPStr)] String columnName,
            IntPtr buffer, Int32 length);

        [DllImport("EditEngine.dll", EntryPoint = "Edit_GetCursorIntByName")]
        public static extern Int32 Edit_GetCursorIntByName(Int32 metafileID,
            [In()] [MarshalAs(UnmanagedType.LPStr)] String cursorName,
            [In()] [MarshalAs(UnmanagedType.LPStr)] String columnName, ref Int32 value);

        // Bytes the value of a column (counted from 1) needs, terminator included
        [DllImport("EditEngine.dll", EntryPoint = "Edit_GetCursorDataSizeByNumber")]
        public static extern Int32 Edit_GetCursorDataSizeByNumber(Int32 metafileID,
            [In()] [MarshalAs(UnmanagedType.LPStr)] String cursorName, Int32 columnNumber, ref Int32 size);
    }
}

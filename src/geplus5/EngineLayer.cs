/*
 * Reads metafile metadata through the EditEngine_Interop cursor calls and turns the rows into
 * Layout, Field, EditSet, Edit and FullEdit objects. Most methods follow one pattern: begin a
 * transaction on the metafile handle, open a named cursor over a SQL query, and take its row
 * count. Each row's columns are read into an unmanaged ANSI buffer, converted to strings, and the
 * cursor is advanced; at the end the cursor is closed and the transaction committed. Failures
 * reach the caller only as a false return, and rows already read stay in the caller's collection.
 * Metafile.Load calls the list readers with the handle it gets from Edit_Initialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace geplus5
{
    /// <summary>
    /// Static helpers only; no state is kept between calls, and every call takes the metafile
    /// handle explicitly.
    /// </summary>
    class EngineLayer
    {
        /// <summary>
        /// Appends one Layout per row of the layout/agency join, with the agency's AdminCode as
        /// agency. Unlike the other list readers it does not clear the list first, so entries
        /// already in the list stay ahead of the new ones. Fields stays empty here; GetLayoutFields
        /// fills it per layout.
        /// </summary>
        public static bool GetLayouts(int metafileID, ref List<Layout> layouts)
        {
            bool ok = true;
            int ret = 0, ret2 = 0, ret3 = 0;
            
            try
            {
                // Begun before the cursor is opened and committed only after the cursor is closed.
                EditEngine_Interop.Ew_BeginTrans(metafileID);

                int nrows = 0, rowNum = 0;
                string sql = "SELECT LayoutTag, LayoutName, AdminCode from EE_Layouts a, EE_Agencies b WHERE a.AgencyPKey = b.PKey";
                string cName = "Layouts";
                // StringToHGlobalAnsi of 100 spaces allocates at least 101 bytes (100 plus a
                // terminator), so the largest length passed below, 100, fits. The one buffer is
                // reused for every column, so each value is converted to a string before the next
                // read overwrites it.
                IntPtr buffer = Marshal.StringToHGlobalAnsi(new string(' ', 100));
                // A failed open only marks the result false; the method still asks for the row
                // count and reads whatever rows are reported.
                if (EditEngine_Interop.Edit_OpenCursor(metafileID, cName, sql) != 0)
                    ok = false;
                // nrows starts at 0, so if this call leaves it unchanged the loop reads nothing.
                EditEngine_Interop.Edit_CursorRowCount(metafileID, cName, ref nrows);
                // The loop is driven by the row count, not by Edit_CursorNext's result: each pass
                // reads the current row, then advances.
                while (rowNum < nrows)
                {
                    ret = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "LayoutName", buffer, 100);
                    string name = Marshal.PtrToStringAnsi(buffer);
                    // The tag read passes 20 and the AdminCode read passes 12 as the buffer
                    // length, less than the 100 used for the name.
                    ret2 = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "LayoutTag", buffer, 20);
                    string tag = Marshal.PtrToStringAnsi(buffer);
                    ret3 = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "AdminCode", buffer, 12);
                    string agency = Marshal.PtrToStringAnsi(buffer);
                    // A row with any failed column read is dropped and only turns ok false; later
                    // rows are still read.
                    if ((ret == 0) && (ret2 == 0) && (ret3 == 0))
                    {
                        Layout l = new Layout { name = name, tag = tag, agency = agency };
                        layouts.Add(l);
                    }
                    else
                        ok = false;
                    EditEngine_Interop.Edit_CursorNext(metafileID, cName);
                    rowNum++;
                } // next row
                EditEngine_Interop.Edit_CloseCursor(metafileID, cName);
                EditEngine_Interop.Ew_CommitTrans(metafileID);
                Marshal.FreeHGlobal(buffer);
            }
            catch (Exception) 
            {
                // Any managed exception is turned into a false result, such as a
                // DllNotFoundException when the engine DLL cannot be loaded.
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Same cursor pattern as GetLayouts, but the list is cleared first and the query orders
        /// rows by edit set name, so the list ends in ascending name order. Each set's edits list
        /// stays empty; GetEdits fills it per set.
        /// </summary>
        public static bool GetEditSets(int metafileID, ref List<EditSet> editsets)
        {
            bool ok = true;
            int ret = 0, ret2 = 0, ret3 = 0;

            try
            {
                editsets.Clear();
                EditEngine_Interop.Ew_BeginTrans(metafileID);

                int nrows = 0, rowNum = 0;
                string sql = "SELECT a.EditSetTag, a.EditSetName as EditSetName, b.AdminCode from EE_EditSets a, EE_Agencies b WHERE a.AgencyPKey = b.PKey ORDER BY a.EditSetName ASC";
                string cName = "EditSets";
                IntPtr buffer = Marshal.StringToHGlobalAnsi(new string(' ', 100));
                if (EditEngine_Interop.Edit_OpenCursor(metafileID, cName, sql) != 0)
                    ok = false;
                EditEngine_Interop.Edit_CursorRowCount(metafileID, cName, ref nrows);
                while (rowNum < nrows)
                {
                    ret = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "EditSetName", buffer, 100);
                    string name = Marshal.PtrToStringAnsi(buffer);
                    ret2 = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "EditSetTag", buffer, 20);
                    string tag = Marshal.PtrToStringAnsi(buffer);
                    ret3 = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "AdminCode", buffer, 12);
                    string agency = Marshal.PtrToStringAnsi(buffer);
                    if ((ret == 0) && (ret2 == 0) && (ret3 == 0))
                    {
                        EditSet es = new EditSet { name = name, tag = tag, agency = agency };
                        editsets.Add(es);
                    }
                    else
                        ok = false;
                    EditEngine_Interop.Edit_CursorNext(metafileID, cName);
                    rowNum++;
                } // next row
                EditEngine_Interop.Edit_CloseCursor(metafileID, cName);
                EditEngine_Interop.Ew_CommitTrans(metafileID);
                Marshal.FreeHGlobal(buffer);
            }
            catch (Exception)
            {
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Works in two phases inside one transaction. First it reads the edits linked to one edit
        /// set through the pivot table, sorted by name. Then, for each collected edit, it reads the
        /// field numbers that edit references. The second phase starts only after the first cursor
        /// is closed.
        /// </summary>
        public static bool GetEdits(int metafileID, string editsetTag, ref List<Edit> edits)
        {
            bool ok = true;
            int ret = 0, ret2 = 0, ret3 = 0;

            try
            {
                // Clearing first means a query with no rows leaves an empty list rather than
                // earlier contents.
                edits.Clear();
                EditEngine_Interop.Ew_BeginTrans(metafileID);

                int nrows = 0, rowNum = 0;
                // Single quotes in the tag are doubled so it stays one SQL string literal, e.g.
                // O'Neil becomes 'O''Neil'; a null tag is queried as ''.
                string sql = "SELECT a.EditTag, a.EditName, d.AdminCode from EE_Edits a, EE_EditSetEditsPivot b, EE_Editsets c, EE_Agencies d WHERE a.PKey = b.EditPKey AND b.EditSetPKey = c.PKey AND a.AgencyPKey = d.PKey AND c.EditSetTag = '" + (editsetTag ?? "").Replace("'", "''") + "' ORDER BY EditName ASC";
                string cName = "Edits";
                IntPtr buffer = Marshal.StringToHGlobalAnsi(new string(' ', 100));
                if (EditEngine_Interop.Edit_OpenCursor(metafileID, cName, sql) != 0)
                    ok = false;
                EditEngine_Interop.Edit_CursorRowCount(metafileID, cName, ref nrows);
                while (rowNum < nrows)
                {
                    ret = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "EditName", buffer, 100);
                    string name = Marshal.PtrToStringAnsi(buffer);
                    // All three columns are read with length 100 here, unlike the 20 and 12 used
                    // for tag and AdminCode in GetLayouts and GetEditSets.
                    ret2 = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "EditTag", buffer, 100);
                    string tag = Marshal.PtrToStringAnsi(buffer);
                    ret3 = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "AdminCode", buffer, 100);
                    string agency = Marshal.PtrToStringAnsi(buffer);
                    if ((ret == 0) && (ret2 == 0) && (ret3 == 0))
                    {
                        Edit ed = new Edit { name = name, tag = tag, agency = agency };
                        edits.Add(ed);
                    }
                    else
                        ok = false;
                    EditEngine_Interop.Edit_CursorNext(metafileID, cName);
                    rowNum++;
                } // next row
                // Closed before the per-edit loop, which opens its own cursor for each edit.
                EditEngine_Interop.Edit_CloseCursor(metafileID, cName);

                // The foreach only reads the list; adding to each ed.referencedFieldNumbers does
                // not change the list being enumerated.
                foreach (Edit ed in edits)
                {
                    rowNum = 0;
                    nrows = 0;
                    // The same cursor name is reused for every edit; this works because it is
                    // closed at the end of each pass before the next open.
                    cName = "EditFields";
                    // ORDER BY FieldOrder keeps referencedFieldNumbers in the pivot table's field
                    // order.
                    sql = "SELECT c.FieldName, c.FieldNumber from EE_Edits a, EE_EditFieldsPivot b, EE_Fields c WHERE a.PKey = b.EditPKey AND b.FieldPKey = c.PKey AND a.EditTag = '" + (ed.tag ?? "").Replace("'", "''") + "' ORDER BY b.FieldOrder ASC";
                    if (EditEngine_Interop.Edit_OpenCursor(metafileID, cName, sql) != 0)
                        ok = false;
                    EditEngine_Interop.Edit_CursorRowCount(metafileID, cName, ref nrows);
                    while (rowNum < nrows)
                    {
                        int fieldnum = 0;
                        // A failed read skips that field number but the rest are still read, so
                        // the list can be shorter than the row count.
                        ret = EditEngine_Interop.Edit_GetCursorIntByName(metafileID, cName, "FieldNumber", ref fieldnum);
                        if (ret == 0) 
                            ed.referencedFieldNumbers.Add(fieldnum);
                        else
                            ok = false;
                        EditEngine_Interop.Edit_CursorNext(metafileID, cName);
                        rowNum++;
                    }
                    EditEngine_Interop.Edit_CloseCursor(metafileID, cName);

                }

                // Committed once for both phases, after every field cursor has been closed.
                EditEngine_Interop.Ew_CommitTrans(metafileID);
                Marshal.FreeHGlobal(buffer);
            }
            catch (Exception)
            {
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Fills the dictionary keyed by field number; a layout listing the same field number twice
        /// keeps the first and returns false.
        /// </summary>
        public static bool GetLayoutFields(int metafileID, string layoutTag, ref Dictionary<int, Field> fields)
        {
            bool ok = true;
            int ret = 0, ret2 = 0, ret3 = 0, ret4 = 0, ret5 = 0;

            try
            {
                // Cleared first, so entries from an earlier layout never mix into this one.
                fields.Clear();
                EditEngine_Interop.Ew_BeginTrans(metafileID);

                int nrows = 0, rowNum = 0;
                // Returns one row per field in the layout's pivot: the start position comes from
                // the pivot, name, number, type and length from the field table. There is no ORDER
                // BY, so the dictionary is filled in whatever order the engine returns the rows.
                string sql = "SELECT a.FieldPKey as FieldPKey, b.FieldName, b.FieldNumber, b.DataType, a.StartPos, b.DataType, b.FieldLength FROM EE_LayoutFieldsPivot a, EE_Fields b, EE_Layouts c WHERE a.FieldPKey = b.PKey AND a.LayoutPKey = c.PKey and c.LayoutTag = '" + (layoutTag ?? "").Replace("'", "''") + "'";
                string cName = "LayoutFields";
                // Two buffers of at least 51 and 11 bytes, for the 50-character name and
                // 10-character type reads.
                IntPtr buffer = Marshal.StringToHGlobalAnsi(new string(' ', 50));
                IntPtr buffer2 = Marshal.StringToHGlobalAnsi(new string(' ', 10));
                if (EditEngine_Interop.Edit_OpenCursor(metafileID, cName, sql) != 0)
                    ok = false;
                EditEngine_Interop.Edit_CursorRowCount(metafileID, cName, ref nrows);
                while (rowNum < nrows)
                {
                    // A new Field per row, because the dictionary keeps the reference; reusing one
                    // object would make every entry point to the last row's values.
                    Field f = new Field();
                    // The integer columns are read straight into the new Field's members through
                    // ref.
                    ret = EditEngine_Interop.Edit_GetCursorIntByName(metafileID, cName, "FieldNumber", ref f.fieldNumber);
                    ret2 = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "FieldName", buffer, 50);
                    // The fixed-length read keeps any bytes after the terminator, so the name is
                    // cut at the first NUL.
                    string name = Marshal.PtrToStringAnsi(buffer, 50);
                    int ind = name.IndexOf('\0');
                    if (ind >= 0)
                        f.name = name.Substring(0, ind);
                    else
                        f.name = name;
                    ret3 = EditEngine_Interop.Edit_GetCursorIntByName(metafileID, cName, "StartPos", ref f.startPosition);
                    ret4 = EditEngine_Interop.Edit_GetCursorIntByName(metafileID, cName, "FieldLength", ref f.length);
                    ret5 = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "DataType", buffer2, 10);
                    // Plain PtrToStringAnsi stops at the first NUL itself, so the type needs no
                    // trimming.
                    f.datatype = Marshal.PtrToStringAnsi(buffer2);
                    // ok &= keeps ok false once any row fails or repeats a number; it never turns
                    // true again.
                    if ((ret == 0) && (ret2 == 0) && (ret3 == 0) && (ret4 == 0) && (ret5 == 0))
                        ok &= fields.TryAdd(f.fieldNumber, f);
                    else
                        ok = false;
                    EditEngine_Interop.Edit_CursorNext(metafileID, cName);
                    rowNum++;
                } // next row
                EditEngine_Interop.Edit_CloseCursor(metafileID, cName);
                EditEngine_Interop.Ew_CommitTrans(metafileID);
                Marshal.FreeHGlobal(buffer);
                Marshal.FreeHGlobal(buffer2);
            }
            catch (Exception)
            {
                ok = false;
            }

            return ok;
        }
        /// <summary>
        /// Looks up one field by number across all layout pivot rows, with no layout filter, and
        /// fills the caller's Field in place.
        /// </summary>
        public static bool GetLayoutField(int metafileID, int fieldNumber, ref Field field)
        {
            bool ok = true;
            int ret = 0, ret2 = 0, ret3 = 0, ret4 = 0;

            try
            {
                EditEngine_Interop.Ew_BeginTrans(metafileID);

                int nrows = 0, rowNum = 0;
                // The int is concatenated as a quoted literal, e.g. 42 gives FieldNumber = '42'.
                string sql = "SELECT b.FieldName, b.FieldNumber, a.StartPos, b.DataType, b.FieldLength FROM EE_LayoutFieldsPivot a, EE_Fields b WHERE a.FieldPKey = b.PKey AND b.FieldNumber = '" + fieldNumber + "'";
                string cName = "LayoutFields";
                IntPtr buffer = Marshal.StringToHGlobalAnsi(new string(' ', 50));
                IntPtr buffer2 = Marshal.StringToHGlobalAnsi(new string(' ', 10));
                if (EditEngine_Interop.Edit_OpenCursor(metafileID, cName, sql) != 0)
                    ok = false;
                EditEngine_Interop.Edit_CursorRowCount(metafileID, cName, ref nrows);
                while (rowNum < nrows)
                {
                    // Every matching row writes into the same Field, so with several rows the last
                    // row's values are what remain.
                    ret = EditEngine_Interop.Edit_GetCursorIntByName(metafileID, cName, "FieldNumber", ref field.fieldNumber);
                    ret2 = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "FieldName", buffer, 50);
                    string name = Marshal.PtrToStringAnsi(buffer, 50);
                    int ind = name.IndexOf('\0');
                    if (ind >= 0)
                        field.name = name.Substring(0, ind);
                    else
                        field.name = name;
                    ret3 = EditEngine_Interop.Edit_GetCursorIntByName(metafileID, cName, "FieldLength", ref field.length);
                    ret4 = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "DataType", buffer2, 10);
                    field.datatype = Marshal.PtrToStringAnsi(buffer2);
                    field.startPosition = -1;
                    // ok is assigned rather than ANDed, so the result reflects only the last row
                    // read; with no rows it stays true and field is left as passed in.
                    if ((ret == 0) && (ret2 == 0) && (ret3 == 0) && (ret4 == 0))
                        ok = true;
                    else
                        ok = false;
                    EditEngine_Interop.Edit_CursorNext(metafileID, cName);
                    rowNum++;
                } // next row
                EditEngine_Interop.Edit_CloseCursor(metafileID, cName);
                EditEngine_Interop.Ew_CommitTrans(metafileID);
                Marshal.FreeHGlobal(buffer);
                Marshal.FreeHGlobal(buffer2);
            }
            catch (Exception)
            {
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Fills one FullEdit from four queries run one after another: the edit row itself, the
        /// edit sets that include it, the field numbers it references, and its messages. Unlike the
        /// other readers it opens no transaction. Lists are appended to, not cleared, so a reused
        /// FullEdit keeps its earlier entries.
        /// </summary>
        public static bool GetFullEditInfo(int metafileID, string editTag, ref FullEdit fullEdit)
        {
            bool ok = true;
            int ret = 0, ret2 = 0, ret3 = 0, ret4 = 0, ret5 = 0, ret6 = 0, ret7 = 0;
            int nrows = 0, rowNum = 0;
            IntPtr buffer = IntPtr.Zero;
            // Quoted once and reused by all four queries; doubling single quotes keeps the tag
            // inside its SQL literal, and null is treated as empty.
            string quotedTag = (editTag ?? "").Replace("'", "''");
            string cName = "FullEdit";
            string sql = "SELECT a.EditName, b.AdminCode, a.LastModDate, c.Message, a.Description, a.AdminNotes, a.EditLogic FROM EE_Edits a, EE_Agencies b, EE_Messages c WHERE a.AgencyPKey = b.PKey AND  a.MessagePKey = c.PKey AND   a.EditTag = '" + quotedTag + "'";

            try
            {
                // Edit
                if (EditEngine_Interop.Edit_OpenCursor(metafileID, cName, sql) != 0)
                    ok = false;
                EditEngine_Interop.Edit_CursorRowCount(metafileID, cName, ref nrows);
                // The tag is set even when no row matches; the other scalar fields then keep
                // whatever values they had.
                fullEdit.tag = editTag;
                // Only the first row is read; a tag matching several rows still yields one set of
                // values.
                if (nrows > 0)
                {
                    // The buffer is sized to the largest of 2000 and the reported sizes of the
                    // seven selected columns, so long text fits. For example, reported sizes 40,
                    // 8, 20, 300, 900, 150 and 6500 give size 6500 and an allocation of at least
                    // 6501 bytes.
                    int size = 2000;
                    for (int i = 1; i <= 7; i++)
                    {
                        int tsize = 0;
                        // The size call's status is not checked; if it leaves tsize at 0, the 2000
                        // floor applies.
                        EditEngine_Interop.Edit_GetCursorDataSizeByNumber(metafileID, cName, i, ref tsize);
                        if (tsize > size)
                            size = tsize;
                    }
                    buffer = Marshal.StringToHGlobalAnsi(new string(' ', size));
                    ret = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "EditName", buffer, size);
                    fullEdit.name = Marshal.PtrToStringAnsi(buffer);
                    ret2 = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "AdminCode", buffer, size);
                    fullEdit.agency = Marshal.PtrToStringAnsi(buffer);
                    ret3 = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "LastModDate", buffer, size);
                    fullEdit.lastChanged = Marshal.PtrToStringAnsi(buffer);
                    ret4 = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "Message", buffer, size);
                    fullEdit.defaultErrorMessage = Marshal.PtrToStringAnsi(buffer);
                    ret5 = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "Description", buffer, size);
                    fullEdit.description = Marshal.PtrToStringAnsi(buffer);
                    ret6 = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "AdminNotes", buffer, size);
                    fullEdit.notes = Marshal.PtrToStringAnsi(buffer);
                    ret7 = EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "EditLogic", buffer, size);
                    fullEdit.editLogic = Marshal.PtrToStringAnsi(buffer);
                    // Any failed column read turns ok false, but every column's string is still
                    // assigned.
                    if ((ret != 0) || (ret2 != 0) || (ret3 != 0) || (ret4 != 0) || (ret5 != 0) || (ret6 != 0) || (ret7 != 0))
                        ok = false;
                    EditEngine_Interop.Edit_CursorNext(metafileID, cName);
                    // Freed here because the later queries use their own 2000-byte buffer.
                    Marshal.FreeHGlobal(buffer);
                }

                EditEngine_Interop.Edit_CloseCursor(metafileID, cName);

                // Referencing edit sets
                nrows = 0;
                rowNum = 0;
                cName = "EditSets";
                sql = "SELECT c.EditSetName from EE_Edits a, EE_EditSetEditsPivot b, EE_EditSets c WHERE a.PKey = b.EditPKey AND b.EditSetPKey = c.PKey AND a.EditTag = '" + quotedTag + "' ORDER BY EditSetName ASC";
                // This buffer serves the edit set and message queries; the field query in between
                // reads only integers.
                buffer = Marshal.StringToHGlobalAnsi(new string(' ', 2000));
                if (EditEngine_Interop.Edit_OpenCursor(metafileID, cName, sql) != 0)
                    ok = false;
                EditEngine_Interop.Edit_CursorRowCount(metafileID, cName, ref nrows);
                while (rowNum < nrows)
                {
                    // A failed read marks ok false, but the buffer's current contents are still
                    // appended.
                    if (EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "EditSetName", buffer, 2000) != 0)
                        ok = false;
                    string name = Marshal.PtrToStringAnsi(buffer);
                    fullEdit.referencingEditSets.Add(name);
                    EditEngine_Interop.Edit_CursorNext(metafileID, cName);
                    rowNum++;
                } // next row
                EditEngine_Interop.Edit_CloseCursor(metafileID, cName);

                // Referenced fields
                nrows = 0;
                rowNum = 0;
                cName = "Fields";
                sql = "SELECT c.FieldName, c.FieldNumber from EE_Edits a, EE_EditFieldsPivot b, EE_Fields c WHERE a.PKey = b.EditPKey AND b.FieldPKey = c.PKey AND a.EditTag = '" + quotedTag + "' ORDER BY b.FieldOrder ASC";
                if (EditEngine_Interop.Edit_OpenCursor(metafileID, cName, sql) != 0)
                    ok = false;
                EditEngine_Interop.Edit_CursorRowCount(metafileID, cName, ref nrows);
                while (rowNum < nrows)
                {
                    int fieldnum = 0;
                    // The number is appended even when the read fails, so the list length always
                    // equals the row count.
                    if (EditEngine_Interop.Edit_GetCursorIntByName(metafileID, cName, "FieldNumber", ref fieldnum) != 0)
                        ok = false;
                    fullEdit.referencedFieldNumbers.Add(fieldnum);
                    EditEngine_Interop.Edit_CursorNext(metafileID, cName);
                    rowNum++;
                }// next row
                EditEngine_Interop.Edit_CloseCursor(metafileID, cName);

                // Messages
                nrows = 0;
                rowNum = 0;
                cName = "Messages";
                // Pivot rows whose EditsFunc is 'D' are left out, and with no ORDER BY the
                // messages arrive in the engine's order.
                sql = "SELECT c.Message from EE_Edits a, EE_EditMessagesPivot b, EE_Messages c WHERE a.PKey = b.EditPKey AND b.MessagePKey = c.PKey AND b.EditsFunc != 'D' AND a.EditTag = '" + quotedTag + "'";
                if (EditEngine_Interop.Edit_OpenCursor(metafileID, cName, sql) != 0)
                    ok = false;
                EditEngine_Interop.Edit_CursorRowCount(metafileID, cName, ref nrows);
                while (rowNum < nrows)
                {
                    if (EditEngine_Interop.Edit_GetCursorDataByName(metafileID, cName, "Message", buffer, 2000) != 0)
                        ok = false;
                    string message = Marshal.PtrToStringAnsi(buffer);
                    fullEdit.messages.Add(message);
                    EditEngine_Interop.Edit_CursorNext(metafileID, cName);
                    rowNum++;
                } // next row
                EditEngine_Interop.Edit_CloseCursor(metafileID, cName);

                // Freed once both text queries have finished with it.
                Marshal.FreeHGlobal(buffer);
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }
    }
}

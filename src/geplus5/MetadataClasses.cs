/*
 * Holds the metadata model read from a metafile and the Metafile.Load routine that fills it. Load
 * copies the metafile into a Workspace folder beside the running program and opens the copy
 * through Edit_Initialize. It then calls EngineLayer for layouts, each layout's fields, edit sets
 * and each set's edits, in that order, since the per-layout and per-set calls need tags from the
 * lists read first. Constructors start strings empty and lists allocated, so loaders add without
 * null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;

namespace geplus5
{
    /// <summary>
    /// startPosition and length place the field in a record layout; a Field from GetLayoutField has
    /// startPosition -1.
    /// </summary>
    public class Field
    {
        public String name;
        public String datatype;
        public Int32 fieldNumber;
        public Int32 startPosition;
        public Int32 length;

        public Field()
        {
            name = datatype = "";
            fieldNumber = startPosition = length = 0;
        }
    }

    public class Edit
    {
        public String name;
        public String tag;
        public String agency;
        public List<Int32> referencedFieldNumbers;

        public Edit()
        {
            name = tag = agency = "";
            referencedFieldNumbers = new List<Int32>();
        }
    }

    /// <summary>
    /// Edit plus the detail read by GetFullEditInfo, which appends to the lists created here.
    /// </summary>
    public class FullEdit : Edit
    {
        public String lastChanged;
        public String defaultErrorMessage;
        public String description;
        public String notes;
        public String editLogic;
        public List<String> referencingEditSets;
        public List<String> referencedTables;
        public List<String> messages;

        public FullEdit() : base()
        {
            lastChanged = defaultErrorMessage = description = notes = editLogic = "";
            referencingEditSets = new List<String>();
            referencedTables = new List<String>();
            messages = new List<String>();
        }
    }

    public class EditSet 
    {
        public String name;
        public String tag;
        public String agency;
        public List<Edit> edits;

        public EditSet()
        {
            name = tag = agency = "";
            edits = new List<Edit>();
        }
    }

    /// <summary>
    /// Fields is keyed by field number, as filled by GetLayoutFields.
    /// </summary>
    public class Layout
    {
        public String tag;
        public String name;
        public String agency;
        public Dictionary<Int32, Field> Fields;
        /// <summary>
        /// Cached record length; -1 means not yet computed.
        /// </summary>
        private int length;

        public Layout()
        {
            tag = "";
            name = "";
            agency = "";
            Fields = new Dictionary<int, Field>();
            length = -1;
        }

        /// <summary>
        /// Computes the record length as the furthest end position over all fields and caches it.
        /// For example, fields at 0 with length 10 and at 10 with length 5 give 15, and an empty
        /// layout gives 0. The cache is never reset, so this should be called only after Fields is
        /// filled.
        /// </summary>
        public int Length()
        {
            if (length > -1)
                return length;
            length = 0;
            foreach (Field f in Fields.Values)
            {
                if (f.startPosition + f.length > length)
                    length = f.startPosition + f.length;
            }
            return length;
        }
    }


    public class Metafile
    {
        public Int32 metafileID;
        public String FileName;
        public String WorkspaceFileName;
        public List<Layout> Layouts;
        public List<EditSet> Editsets;

        public Metafile()
        {
            // -1 until Edit_Initialize sets a handle.
            metafileID = -1;
            Layouts = new List<Layout>();
            Editsets = new List<EditSet>();
        }

        /// <summary>
        /// Use the Edit API to retrieve Editsets, Edits, Layouts, and Fields from a Metafile
        /// </summary>
        public bool Load()
        {
            int ret = 0;
            int mode = 100;
            int msgNum = 0;

            // Fails without touching the workspace when the source path is empty or the file is
            // missing.
            if (string.IsNullOrEmpty(FileName))
                return false;
            if (!System.IO.File.Exists(FileName))
                return false;

            // The workspace folder is Workspace under the entry assembly's directory; File.Copy
            // below does not create it, so it must already exist.
            string appPath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            appPath = Path.Combine(appPath, "Workspace");

            // A previous workspace copy is deleted only when it sits directly in that folder; a
            // workspace path elsewhere is left alone, and a failed delete fails the load.
            if (WorkspaceFileName != "")
            {
                if (System.IO.File.Exists(WorkspaceFileName))
                {
                    string path = Path.GetDirectoryName(WorkspaceFileName);
                    try
                    {
                        if (appPath == path)
                            System.IO.File.Delete(WorkspaceFileName);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            }

            string filename = Path.GetFileNameWithoutExtension(FileName);
            // Ticks make each copy's name distinct per load; sample.smf becomes
            // temp_sample_<ticks>.smf.
            string newfilename = "temp_" + filename + "_" + DateTime.Now.Ticks.ToString() + ".smf";
            WorkspaceFileName = Path.Combine(appPath, newfilename);

            // The engine works on this copy, not on FileName itself.
            System.IO.File.Copy(FileName, WorkspaceFileName);

            // Receives a string from Edit_Initialize; it is freed on both the exception path and
            // the normal path before any return.
            IntPtr buffer = Marshal.StringToHGlobalAnsi(new string(' ', 100));

            try
            {
                ret = EditEngine_Interop.Edit_Initialize(ref metafileID, WorkspaceFileName, buffer, mode, ref msgNum);
            }
            catch (Exception)
            {
                Marshal.FreeHGlobal(buffer);
                return false;
            }

            String mfname = Marshal.PtrToStringAnsi(buffer);
            Marshal.FreeHGlobal(buffer);
            // A nonzero status from Edit_Initialize fails the load before any metadata is read.
            if (ret != 0)
                return false;

            DateTime d1 = DateTime.Now;
            bool layoutsLoaded = EngineLayer.GetLayouts(metafileID, ref Layouts);
            TimeSpan elapsedLayout = DateTime.Now - d1;

            DateTime d2 = DateTime.Now;
            bool layoutFieldsLoaded = true;
            // Each layout's fields go into its own Fields dictionary through ref; one failed
            // layout marks the step failed, but the rest are still read.
            foreach (Layout l in Layouts)
            {
                if (!EngineLayer.GetLayoutFields(metafileID, l.tag, ref l.Fields))
                    layoutFieldsLoaded = false;
            }
            TimeSpan elapsedLayout2 = DateTime.Now - d2;

            DateTime d3 = DateTime.Now;
            bool editsetsLoaded = EngineLayer.GetEditSets(metafileID, ref Editsets);
            TimeSpan elapsedEditset = DateTime.Now - d3;

            DateTime d4 = DateTime.Now;
            bool editsLoaded = true;
            // Same for edits: each set fills its own list, and one failure does not stop the
            // others.
            foreach (EditSet e in Editsets)
            {
                if (!EngineLayer.GetEdits(metafileID, e.tag, ref e.edits))
                    editsLoaded = false;
            }
            TimeSpan elapsedEdits = DateTime.Now - d4;

            Dictionary<String, String> dictEdits = new Dictionary<string,string>();
            String value = "";
            foreach (EditSet e in Editsets)
            {
                foreach (Edit el in e.edits)
                {
                    if (!dictEdits.TryGetValue(el.tag, out value))
                        dictEdits.Add(el.tag, el.name);
                }
            }

            // When any part failed to load, the problem message is shown and the load fails.
            if (!(layoutsLoaded && layoutFieldsLoaded && editsLoaded && editsetsLoaded))
            {
                String message = "A problem occurred in loading the following metafile constituent objects:";
                message += Environment.NewLine;
                if (!layoutsLoaded)
                    message += "  Record layouts" + Environment.NewLine;
                if (!layoutFieldsLoaded)
                    message += "  Record layout fields" + Environment.NewLine;
                if (!editsetsLoaded)
                    message += "  Editsets" + Environment.NewLine;
                if (!editsLoaded)
                    message += "  Edits";
                // The report goes to the console; whatever did load stays in Layouts and Editsets
                // even though Load returns false.
                Console.WriteLine(message);
                return false;
            }


            return true;
        }

    }
}

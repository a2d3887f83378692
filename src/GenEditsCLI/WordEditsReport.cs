/*
 * Builds a Word (.docx) report of edit results held in a SQLite database. The report goes through
 * three stages. First it loads or creates a .dotx template next to the program and makes sure it
 * has three paragraph styles. Next it creates the report file through the Open XML DOM, copying
 * those styles and adding a header and footer part, then closes it. Last it reopens the file and
 * streams the whole document body with an XmlWriter, using the static helpers below for
 * paragraphs, runs, breaks and tables. Every stage records a failure in the caller's error list
 * and sets fatalError instead of throwing.
 */
using CommandLine;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Data.SQLite;

namespace GenEditsCLI
{
    /// <summary>
    /// The only instance state is fatalError. Every other member is static and works only on the
    /// XmlWriter, document or connection passed to it.
    /// </summary>
    public class WordEditsReport
    {
        /// <summary>
        /// Set to true when any of the three stages catches an exception. The caller reads it after
        /// WriteEditsWordReport returns, along with the ErrorObject added to errorList.
        /// </summary>
        public bool fatalError = false;
        /// <summary>
        /// Writes a run summary report
        /// </summary>
        /// <param name="reportFileName">The file name to use for the report</param>
        public void WriteEditsWordReport(List<String>sortedIdentifiers, 
                                         string dbpath,
                                         string reportFileName,
                                         string reportTitle,
                                         string reportSubtitle, 
                                         Int64 startErrorRecord,
                                         Int64 endErrorRecord,
                                         bool writeMainReport,
                                         bool writeSummary,
                                         bool omitZeroCounts,
                                         ref List<ErrorObject> errorList)
        {
            // Cleared at the start of each call so that a failure in an earlier call on the same
            // instance does not carry over.
            fatalError = false;
            // Formatted with the current culture. It becomes the last line of the page header that
            // InsertDocumentHeader builds.
            String currentDateTime = DateTime.Now.ToString();
            string errmess;
            // These two names tag every ErrorObject this method adds, so an entry in errorList can
            // be traced back to this report writer.
            string p_procName = "RunEDITS";
            string p_methodName = (MethodBase.GetCurrentMethod().Name);
            string templateFile;

            // The template is found relative to the entry assembly's folder, not the working
            // directory, so a template folder must sit beside the executable.
            var exePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var templatesPath = Path.Combine(exePath, "templates");

            templateFile = Path.Combine(templatesPath, "GenEDITS_NET.dotx");
            WordprocessingDocument templateDoc = null;
            StyleDefinitionsPart templatePart = null;
            try
            {
                // With no template on disk, a new .dotx with an empty body is created at that
                // path. It is written out when templateDoc is closed after the styles are copied,
                // so later runs open that file instead.
                if(!File.Exists(templateFile))
                {
                    // Make a new template from scratch.
                    templateDoc = WordprocessingDocument.Create(templateFile, WordprocessingDocumentType.Template);
                    // Add a main document part. 
                    MainDocumentPart mainPart = templateDoc.AddMainDocumentPart();
                    // Create the document structure and add some text.
                    mainPart.Document = new Document();
                    Body body = new Body();
                    mainPart.Document.Append(body);
                    // Save the new document.
                    mainPart.Document.Save();
                }
                else
                {
                    // An existing template is opened read-only (false), so the styles are read
                    // from it.
                    templateDoc = WordprocessingDocument.Open(templateFile, false);
                }
                // A template created just above has no styles part, so this is null in that case
                // and the block below adds one.
                templatePart = templateDoc.MainDocumentPart.StyleDefinitionsPart;
            }
            catch (Exception ex)
            {
                // A failure while creating or opening the template stops the run before any report
                // file exists.
                fatalError = true;
                errmess = string.Format("An error occurred while writing the report: {0}", ex.Message);
                ErrorObject er = new ErrorObject(ErrorType.ExceptionError, p_procName, p_methodName, errmess);
                errorList.Add(er);
                return;
            }
            // Preset template data
            if (templatePart == null)
            {
                // The template has no styles part at all, so one is added together with the three
                // styles the report body refers to by id: EditName, EditErrorMessage and
                // EditField.
                templatePart = OpenXMLHelper.AddStylesPartToPackage(templateDoc);
                OpenXMLHelper.AddNewStyle(templatePart,
                                "EditName",
                                "Edit Name",
                                true,
                                false,
                                "Calibri", "22",
                                "",
                                "",
                                "Normal"
                                );
                OpenXMLHelper.AddNewStyle(templatePart,
                    "EditErrorMessage",
                    "Edit Error Message",
                    false,
                    false,
                    "Calibri", "22",
                    "",
                    "",
                    "Normal"
                    );
                OpenXMLHelper.AddNewStyle(templatePart,
                    "EditField",
                    "Edit Field",
                    false,
                    false,
                    "Calibri", "22",
                    "",
                    "350",
                    "Normal"
                    );
            }
            // Each style id is checked on its own, so a template that has a styles part but lacks
            // some of these styles still gets them. All three ids are copied into the report
            // below.
            if (!OpenXMLHelper.IsStyleIdInDocument(templateDoc, "EditName"))
            {
                OpenXMLHelper.AddNewStyle(templatePart,
                "EditName",
                "Edit Name",
                true,
                false,
                "Calibri", "22",
                "",
                "",
                "Normal"
                );
            }
            if (!OpenXMLHelper.IsStyleIdInDocument(templateDoc, "EditErrorMessage"))
            {
                OpenXMLHelper.AddNewStyle(templatePart,
                "EditErrorMessage",
                "Edit Error Message",
                false,
                false,
                "Calibri", "22",
                "",
                "",
                "Normal"
                );
            }
            if (!OpenXMLHelper.IsStyleIdInDocument(templateDoc, "EditField"))
            {
                OpenXMLHelper.AddNewStyle(templatePart,
                "EditField",
                "Edit Field",
                false,
                false,
                "Calibri", "22",
                "",
                "350",
                "Normal"
                );
            }
            // Declared outside the try so that the catch blocks and the finally block below can
            // dispose the report document.
            WordprocessingDocument newReportDoc = null;
            Body docbody = null;
            string headerPartId = "";
            string footerPartId = "";
            try
            {
                // Creates the report's parent folder when it does not exist, so that
                // WordprocessingDocument.Create has a place to write the file.
                if (!Directory.Exists(Path.GetDirectoryName(reportFileName)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(reportFileName));
                }
                // Create a new document after we set up the templates
                newReportDoc = WordprocessingDocument.Create(reportFileName, WordprocessingDocumentType.Document);
                // Add a main document part. 
                MainDocumentPart mainPart = newReportDoc.AddMainDocumentPart();
                // Create the document structure and add some text.
                mainPart.Document = new Document();
                docbody = new Body();
                mainPart.Document.AppendChild(docbody);

                // Add the stylepart to the new output doc
                StyleDefinitionsPart stylesPart = OpenXMLHelper.AddStylesPartToPackage(newReportDoc);
                // Copies the style definitions by id from the open template. This way the pStyle
                // values written later resolve inside the report itself, without needing the
                // template. The copy must happen before the template is closed.
                OpenXMLHelper.AddNewStyleFromTemplate(stylesPart, "EditName", templateDoc);
                OpenXMLHelper.AddNewStyleFromTemplate(stylesPart, "EditErrorMessage", templateDoc);
                OpenXMLHelper.AddNewStyleFromTemplate(stylesPart, "EditField", templateDoc);
                // After this point the template is no longer needed. Closing it also writes out a
                // template that was newly created above.
                templateDoc.Close();

                // setup the report hear and footer
                headerPartId = InsertDocumentHeader(newReportDoc, reportTitle, reportSubtitle, currentDateTime);
                footerPartId = InsertDocumentFooter(newReportDoc);
                // Closing saves the package. The next stage then reopens the file from disk and
                // writes its body.
                newReportDoc.Close();
            }
            catch (System.IO.IOException x)
            {
                fatalError = true;
                errmess = string.Format("An error occurred while writing the report: {0}", x.Message);
                ErrorObject er = new ErrorObject(ErrorType.ExceptionError, p_procName, p_methodName, errmess);
                errorList.Add(er);
                // templateDoc is never null here, because the first try block returns whenever the
                // template could not be created or opened. newReportDoc can still be null if
                // Create itself threw.
                templateDoc.Dispose();
                newReportDoc?.Dispose();
                return;
            }
            catch (System.Exception e1)
            {
                fatalError = true;
                errmess = string.Format("An error occurred while writing the report: {0}", e1.Message);
                ErrorObject er = new ErrorObject(ErrorType.ExceptionError, p_procName, p_methodName, errmess);
                errorList.Add(er);
                templateDoc.Dispose();
                newReportDoc?.Dispose();
                return;
            }
            // emGrandTotal counts error messages and wmGrandTotal counts field lines written in
            // the main report.
            int emGrandTotal = 0;
            int wmGrandTotal = 0;
            // Set once, from the first record written. It then decides how many name/value pairs
            // are printed for every later record.
            int columnCount = 0;
            try
            {
                // dbpath is placed directly into the connection string, so it must be a plain file
                // path that SQLite can open.
                using (SQLiteConnection conn = new SQLiteConnection(@"Data Source=" + dbpath))
                {
                    conn.Open();
                    string sql;

                    // Open a transaction
                    var t = conn.BeginTransaction();

                    // Open the WordProcessing Document
                    using WordprocessingDocument reportDoc = WordprocessingDocument.Open(reportFileName, true);

                    // Retrieve a reference to the main document part.
                    var docPart = reportDoc.MainDocumentPart;

                    // Get a reference to the DocumentPart to hold the write stream
                    using Stream docstream = docPart.GetStream(FileMode.Open, FileAccess.ReadWrite);

                    // Create an XmlTextWriter to write the XML text
                    XmlWriterSettings settings = new XmlWriterSettings();
                    // Indenting only changes the layout of the XML text, not what Word displays.
                    settings.Indent = true;
                    // Create the writer using the stream returned from the DocumentPart.
                    using (XmlWriter xw = XmlWriter.Create(docstream, settings))
                    {
                        // Define the WordprocessingML Namespace
                        string ns = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                        // Start representing the document from the main document part of the WordprocessingML package
                        xw.WriteStartElement("w", "document", ns);
                        xw.WriteStartElement("w", "body", ns);
                        string txt = "";

                        // The run header is one paragraph holding one run. Every line inside it is
                        // a w:t followed by a w:br line break, not a separate paragraph.
                        xw.WriteStartElement("p", ns);
                        xw.WriteStartElement("r", ns);
                        WriteTextToDoc(xw, ns, "----------------------------------------------------------------------------------");
                        WriteParagraphBreak(xw, ns);

                        // {0,25} right-aligns the label in a 25-character field. For example,
                        // "Report File" has 11 characters and gets 14 leading spaces, which lines
                        // up the dashes with the editrun keys below.
                        txt = String.Format("{0,25} - {1}", "Report File", reportFileName);
                        WriteTextToDoc(xw, ns, txt);
                        WriteParagraphBreak(xw, ns);

                        // Write the Init String to the Report
                        string query = "select key, value from editrun;";
                        string key = "";
                        string value = "";
                        using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                        {
                            SQLiteDataReader r = cmd.ExecuteReader();
                            while (r.Read())
                            {
                                // Both values are reset for each row, so a row with fewer columns
                                // prints empty text rather than the previous row's value.
                                key = value = "";
                                if (r.FieldCount > 0)
                                {
                                    key = r.GetString(0);
                                }
                                if (r.FieldCount > 1)
                                {
                                    value = r.GetString(1);
                                }
                                txt = String.Format("{0,25} - {1}", key, value);
                                WriteTextToDoc(xw, ns, txt);
                                WriteParagraphBreak(xw, ns);
                            }
                            r.Close();
                        }
                        txt = "----------------------------------------------------------------------------------";
                        WriteTextToDoc(xw, ns, txt);
                        WriteParagraphBreak(xw, ns);
                        WriteParagraphBreak(xw, ns);
                        // Closes the run and then the paragraph opened at the start of the run
                        // header, in that order.
                        xw.WriteEndElement();
                        xw.WriteEndElement();
                        // The summary starts on a new page. Its title paragraph comes first,
                        // followed directly by the table in the body.
                        if (writeSummary)
                        {
                            // Page Break
                            WritePageBreak(xw, ns);
                            xw.WriteStartElement("p", ns);
                            xw.WriteStartElement("r", ns);
                            txt = "Summary";
                            WriteTextToDoc(xw, ns, txt);
                            xw.WriteEndElement();
                            xw.WriteEndElement();

                            InsertSummaryTable(xw, ns, conn, omitZeroCounts);
                        }
                        // In the main report a page break is written only when a summary came
                        // before it. Without a summary, the records follow the run header on the
                        // first page.
                        if (writeMainReport)
                        {
                            // Page Break
                            if (writeSummary)
                            {
                                WritePageBreak(xw, ns);
                            }
                            // "SELECT * FROM t ORDER BY id1, id2, id3, ...;"
                            sql = "select * from errorrecs ";
                            string order = "ORDER BY ";
                            var orderBy =
                                "select sortedid0, sortedid1, sortedid2, sortedid3, sortedid4 from sortedrecidentifiers";
                            using (SQLiteCommand cmd = new SQLiteCommand(orderBy, conn))
                            {
                                SQLiteDataReader r = cmd.ExecuteReader();
                                // If sortedrecidentifiers has no row, no sort columns are added
                                // and the clause becomes "ORDER BY recnum;".
                                if (r.Read())
                                {
                                    string sortedid0 = r.GetString(0);
                                    string sortedid1 = r.GetString(1);
                                    string sortedid2 = r.GetString(2);
                                    string sortedid3 = r.GetString(3);
                                    string sortedid4 = r.GetString(4);
                                    if (!string.IsNullOrEmpty(sortedid0))
                                    {
                                        order += sortedid0 + ", ";
                                    }
                                    if (!string.IsNullOrEmpty(sortedid1))
                                    {
                                        order += sortedid1 + ", ";
                                    }
                                    if (!string.IsNullOrEmpty(sortedid2))
                                    {
                                        order += sortedid2 + ", ";
                                    }
                                    if (!string.IsNullOrEmpty(sortedid3))
                                    {
                                        order += sortedid3 + ", ";
                                    }
                                    if (!string.IsNullOrEmpty(sortedid4))
                                    {
                                        order += sortedid4 + ", ";
                                    }
                                }
                                r.Close();
                            }
                            // recnum always ends the clause. This also closes off the trailing ",
                            // " left by the last sort column, and it gives records that tie on
                            // every sort column a fixed order.
                            order += "recnum;";        // Add the tie breaker
                            sql = sql + order;

                            string fname = "";
                            string fvalue = "";

                            // totalRecordsProcessed counts every row read, starting at 1.
                            // rowsProcessed counts only the rows actually written, and it is used
                            // just to detect the first written row.
                            int totalRecordsProcessed = 0;
                            int rowsProcessed = 0;
                            bool writeMore = true;
                            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                            {
                                SQLiteDataReader r = cmd.ExecuteReader();
                                // startErrorRecord and endErrorRecord are zero-based and
                                // inclusive. For example, with start 0 and end 9, rows 1 through
                                // 10 are written, and reading the 11th row triggers the break.
                                // Rows before the start are read and skipped.
                                while (r.Read() && writeMore)
                                {
                                    totalRecordsProcessed++;
                                    // Skip to requested start row
                                    if (totalRecordsProcessed >= (startErrorRecord + 1))
                                    {
                                        // We have read the requested start record;
                                        // Write out the following records until the end record has been processed
                                        if (totalRecordsProcessed > (endErrorRecord + 1))
                                        {
                                            writeMore = false;
                                            break;
                                        }

                                        //column 0 is the recnum column - used to make
                                        // unique keys so that all data for a rec is written out                                            

                                        // calculate the number of columns in the data
                                        if (rowsProcessed == 0)
                                        {
                                            // Column 0 is recnum, followed by name/value pairs.
                                            // The odd columns 1 through 79 are names, so the table
                                            // needs recnum plus 40 pairs. columnCount counts the
                                            // non-empty name columns in the first written record.
                                            for (int loop1 = 1; loop1 < 81; loop1 += 2)
                                            {
                                                if (!string.IsNullOrEmpty(r.GetString(loop1)))
                                                {
                                                    // This is where the columns are defined
                                                    columnCount++;
                                                }
                                            }
                                        }

                                        // recnum links a record to its rows in editfailures. It is
                                        // shown one-based, so recnum 0 prints as "Record #1".
                                        int recnum = r.GetInt32(0);
                                        // Report the current record
                                        WriteParagraphToDoc(xw, ns, "", "-----------------------------------------------------------------------------------------------------------------------");

                                        txt = "Record #" + (recnum + 1).ToString();
                                        WriteParagraphToDoc(xw, ns, "", txt);

                                        // All identifying fields of a record share one paragraph
                                        // and run, one line per field. When columnCount is 0, no
                                        // paragraph is opened, which avoids an empty paragraph.
                                        if (columnCount > 0)
                                        {
                                            // write identifying columns
                                            xw.WriteStartElement("p", ns);
                                            ApplyStyleToParagraph(xw, ns, "EditMessage");
                                            xw.WriteStartElement("r", ns);
                                        }

                                        for (int i = 0; i < columnCount; i++)
                                        {
                                            txt = "";
                                            // For pair i the name is in column 2i+1 and the value
                                            // in column 2i+2. For example, i = 0 reads columns 1
                                            // and 2, and i = 2 reads columns 5 and 6. Surrounding
                                            // double quotes are trimmed from both before printing
                                            // "name: value".
                                            fname = r.GetString(2 * i + 1);
                                            fname = fname.Trim('"');
                                            fvalue = r.GetString(2 * i + 2);
                                            fvalue = fvalue.Trim('"');
                                            txt += fname + ": " + fvalue;
                                            WriteTextToDoc(xw, ns, txt);
                                            WriteParagraphBreak(xw, ns);
                                        }
                                        // Matches the guard above, so the run and paragraph are
                                        // closed only if they were opened.
                                        if (columnCount > 0)
                                        {
                                            // close the row
                                            xw.WriteEndElement();
                                            xw.WriteEndElement();
                                        }
                                        string errorName = "";
                                        string message = "";
                                        string message_type = "";
                                        // Each failed edit for this record prints its name as its
                                        // own EditName paragraph, then all of its messages, then
                                        // all of its fields. This happens before the next failure
                                        // is read.
                                        using (SQLiteCommand cmd1 = new SQLiteCommand("select failededitid, recnum, editname from editfailures where recnum = @recnum;", conn))
                                        {
                                            cmd1.Parameters.AddWithValue("@recnum", recnum);
                                            SQLiteDataReader r1 = cmd1.ExecuteReader();
                                            {
                                                while (r1.Read())
                                                {
                                                    errorName = "";
                                                    // failededitid is the key that links this failure to
                                                    // its rows in editerrors and editfields.
                                                    int editfailureid = r1.GetInt32(0);
                                                    {
                                                        string editName = r1.GetString(2).Trim('"');
                                                        txt = "Edit: " + editName;
                                                        errorName += txt;
                                                        WriteParagraphToDoc(xw, ns, "EditName", errorName);
                                                    }
                                                    errorName = "";
                                                    // The messages of one failure are collected into a
                                                    // single EditErrorMessage paragraph.
                                                    using (SQLiteCommand cmd2 = new SQLiteCommand("select msgnum, failededitid, msg, msg_type from editerrors where failededitid = @failededitid;", conn))
                                                    {
                                                        cmd2.Parameters.AddWithValue("@failededitid", editfailureid);
                                                        SQLiteDataReader r2 = cmd2.ExecuteReader();
                                                        // HasRows is checked before any Read. A paragraph is
                                                        // opened only when at least one message exists, and
                                                        // the same flag decides whether it is closed after
                                                        // the loop.
                                                        bool paragraphStarted1 = r2.HasRows;
                                                        if (paragraphStarted1)
                                                        {
                                                            xw.WriteStartElement("p", ns);
                                                            ApplyStyleToParagraph(xw, ns, "EditErrorMessage");
                                                        }
                                                        while (r2.Read())
                                                        {
                                                            emGrandTotal++;
                                                            message = r2.GetString(2).Trim('"');
                                                            message_type = r2.GetString(3).Trim('"');
                                                            // The single-letter codes E, W and M become words.
                                                            // Any other code is printed unchanged as the prefix,
                                                            // for example "X: text".
                                                            if (message_type == "E")
                                                            {
                                                                message_type = "Error";
                                                            }
                                                            else if (message_type == "W")
                                                            {
                                                                message_type = "Warning";
                                                            }
                                                            else if (message_type == "M")
                                                            {
                                                                message_type = "Message";
                                                            }
                                                            txt = String.Format("{0}: {1}", message_type, message);

                                                            // Actual report write lines
                                                            xw.WriteStartElement("r", ns);
                                                            WriteTextToDoc(xw, ns, txt);
                                                            WriteParagraphBreak(xw, ns);
                                                            xw.WriteEndElement();

                                                        }
                                                        if (paragraphStarted1)
                                                        {
                                                            xw.WriteEndElement();
                                                        }
                                                        r2.Close();

                                                        // The fields of the failure follow the same pattern
                                                        // in a single EditField paragraph, opened only when
                                                        // HasRows is true.
                                                        using (SQLiteCommand cmd3 = new SQLiteCommand("select failededitid, field_title, field_value, field_column_num, data_type from editfields where failededitid = @failededitid;", conn))
                                                        {
                                                            cmd3.Parameters.AddWithValue("@failededitid", editfailureid);
                                                            SQLiteDataReader r3 = cmd3.ExecuteReader();
                                                            bool paragraphStarted = r3.HasRows;
                                                            if(paragraphStarted)
                                                            {
                                                                xw.WriteStartElement("p", ns);
                                                                ApplyStyleToParagraph(xw, ns, "EditField");
                                                            }
                                                            while (r3.Read())
                                                            {
                                                                wmGrandTotal++;
                                                                txt = "";
                                                                // Prints the field title and value with quotes
                                                                // trimmed. For example, title "\"AGE\"" and value
                                                                // "\"7\"" become AGE: '7'.
                                                                txt += String.Format("{0}: '{1}'", r3.GetString(1).Trim('"'), r3.GetString(2).Trim('"'));
                                                                xw.WriteStartElement("r", ns);
                                                                WriteTextToDoc(xw, ns, txt);
                                                                WriteParagraphBreak(xw, ns);
                                                                xw.WriteEndElement();
                                                            }
                                                            if(paragraphStarted)
                                                            {
                                                                xw.WriteEndElement();
                                                            }
                                                            r3.Close();
                                                        }
                                                    }
                                                }
                                            }
                                            r1.Close();
                                        }
                                        // count rows as they are written (row per rec)
                                        rowsProcessed++;
                                    } // We have a row range in progress
                                } // Get the next record from the error records table
                                r.Close();
                            }
                            // This closing line is written only when the main report is written. A
                            // summary-only report ends right after the table.
                            WriteParagraphToDoc(xw, ns, "", "*** END OF REPORT ***");
                        }
                        // append the section properties, the last child of the body
                        xw.WriteStartElement("sectPr", ns);
                        // The header and footer references use the relationship ids returned
                        // during creation. This is what links the streamed body to the header and
                        // footer parts already in the package.
                        xw.WriteStartElement("headerReference", ns);
                        xw.WriteAttributeString("type", ns, "default");
                        // Declares the r prefix for the relationships namespace on the element, so
                        // the r:id attribute written next is bound to it.
                        xw.WriteAttributeString("xmlns", "r", null, "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                        // r:id is the relationship id of the part. It must match an id in the main
                        // document part's relationships, which is why the values returned by
                        // InsertDocumentHeader and InsertDocumentFooter are used.
                        xw.WriteAttributeString("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships", headerPartId);
                        xw.WriteEndElement();
                        xw.WriteStartElement("footerReference", ns);
                        xw.WriteAttributeString("type", ns, "default");
                        xw.WriteAttributeString("xmlns", "r", null, "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                        xw.WriteAttributeString("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships", footerPartId);
                        xw.WriteEndElement();
                        xw.WriteEndElement();
                        // Pushes the buffered XML into the part stream before the writer and
                        // stream are disposed.
                        xw.Flush();
                    }
                    // Commits the transaction that was opened around all the reads in this stage.
                    t.Commit();
                    // Close the handle explicitly.
                    docstream.Dispose();
                    // The stream is disposed first, so that its content is in place when closing
                    // the package saves the file.
                    reportDoc.Close();
                    conn.Close();
                }
            }
            catch (Exception e2)
            {
                // Any failure in the database or streaming stage is reported the same way as in
                // the earlier stages. The finally block then still runs.
                fatalError = true;
                errmess = string.Format("An error occurred while writing the report: {0}", e2.Message);
                ErrorObject er = new ErrorObject(ErrorType.ExceptionError, p_procName, p_methodName, errmess);
                errorList.Add(er);
            }
            finally
            {
                // newReportDoc was already closed in the creation step, and the paths that threw
                // before that close released it in their catch; disposing it again is harmless.
                newReportDoc?.Dispose();
            }
        }
        /// <summary>
        /// Adds a header to a document
        /// </summary>
        /// <param name="doc">The document that gets the header</param>
        /// <returns>the id of the document part?</returns>
        public static string InsertDocumentHeader(WordprocessingDocument doc, string reportTitle, string reportSubtitle, string reportDate)
        {
            // Replaces every header of the main part with a single new one and returns its
            // relationship id. Any section properties already in the body get a reference to it,
            // prepended.
            MainDocumentPart mainPart = doc.MainDocumentPart;
            // Delete any existing HeaderParts
            mainPart.DeleteParts(mainPart.HeaderParts);
            // Create a new HeaderPart instance.
            HeaderPart headerPart = mainPart.AddNewPart<HeaderPart>();

            // Get the relationship ID of the HeaderPart.
            string rId = mainPart.GetIdOfPart(headerPart);

            GenerateHeaderPartContent(headerPart, reportTitle, reportSubtitle, reportDate);

            // Get the section properties of the document body.
            IEnumerable<SectionProperties> sectPrs = doc.MainDocumentPart.Document.Body.Elements<SectionProperties>();
            foreach (SectionProperties sectPr in sectPrs)
            {
                // Create a new header reference, set its relationship ID to the ID of the 
                // header part we just added, and prepend it to the section properties element.
                HeaderReference headerRef =
                    new HeaderReference() { Id = rId };

                sectPr.PrependChild<HeaderReference>(headerRef);
            }
            return rId;
        }
        /// <summary>
        /// Append a header to a DocumentPart
        /// </summary>
        /// <param name="part">The part that gets the header</param>
        public static void GenerateHeaderPartContent(HeaderPart part, string reportTitle, string reportSubtitle, string reportDate)
        {
            // Every prefix listed in mc:Ignorable (w14, wp14) must be declared on the element. The
            // declarations below provide them, together with the other namespaces that Word
            // commonly writes on a header.
            Header header1 = new Header() { MCAttributes = new MarkupCompatibilityAttributes() { Ignorable = "w14 wp14" } };
            header1.AddNamespaceDeclaration("wpc", "http://schemas.microsoft.com/office/word/2010/wordprocessingCanvas");
            header1.AddNamespaceDeclaration("mc", "http://schemas.openxmlformats.org/markup-compatibility/2006");
            header1.AddNamespaceDeclaration("o", "urn:schemas-microsoft-com:office:office");
            header1.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
            header1.AddNamespaceDeclaration("m", "http://schemas.openxmlformats.org/officeDocument/2006/math");
            header1.AddNamespaceDeclaration("v", "urn:schemas-microsoft-com:vml");
            header1.AddNamespaceDeclaration("wp14", "http://schemas.microsoft.com/office/word/2010/wordprocessingDrawing");
            header1.AddNamespaceDeclaration("wp", "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing");
            header1.AddNamespaceDeclaration("w10", "urn:schemas-microsoft-com:office:word");
            header1.AddNamespaceDeclaration("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            header1.AddNamespaceDeclaration("w14", "http://schemas.microsoft.com/office/word/2010/wordml");
            header1.AddNamespaceDeclaration("wpg", "http://schemas.microsoft.com/office/word/2010/wordprocessingGroup");
            header1.AddNamespaceDeclaration("wpi", "http://schemas.microsoft.com/office/word/2010/wordprocessingInk");
            header1.AddNamespaceDeclaration("wne", "http://schemas.microsoft.com/office/word/2006/wordml");
            header1.AddNamespaceDeclaration("wps", "http://schemas.microsoft.com/office/word/2010/wordprocessingShape");

            Paragraph paragraph1 = new Paragraph() { RsidParagraphAddition = "00164C17", RsidRunAdditionDefault = "00164C17" };

            ParagraphProperties paragraphProperties1 = new ParagraphProperties();
            // The paragraph uses the style id "Header". It refers to that id only and does not
            // define a style.
            ParagraphStyleId paragraphStyleId1 = new ParagraphStyleId() { Val = "Header" };

            paragraphProperties1.Append(paragraphStyleId1);

            Run run1 = new Run();
            Text text1 = new Text();
            text1.Text = reportTitle;

            run1.Append(text1);

            Run run2 = new Run();
            Text text2 = new Text();
            text2.Text = reportSubtitle;

            run2.Append(text2);

            Run run3 = new Run();
            Text text3 = new Text();
            text3.Text = reportDate;

            run3.Append(text3);

            // pPr has to be the first child of the paragraph, so it is appended before any run.
            paragraph1.Append(paragraphProperties1);

            // The title and subtitle are added only when non-empty, each ending with a line break.
            // With both present, the header shows three lines: title, subtitle, date.
            if (!String.IsNullOrEmpty(reportTitle))
            {
                paragraph1.Append(run1);
                run1.Append(new Break());
            }
            if (!String.IsNullOrEmpty(reportSubtitle))
            {
                paragraph1.Append(run2);
                run2.Append(new Break());
            }
            // The date run is always added last and has no trailing break.
            paragraph1.Append(run3);
            header1.Append(paragraph1);

            // Assigning the Header element puts this content in the header part.
            part.Header = header1;
        }
        /// <summary>
        /// Appends a footer to the given document
        /// </summary>
        /// <param name="doc">The doc to which the footer gets appended</param>
        /// <returns>The id of the footerPart?</returns>
        public static string InsertDocumentFooter(WordprocessingDocument doc)
        {
            // Get a reference to the main document part.
            MainDocumentPart mainPart = doc.MainDocumentPart;

            // Get a reference to the Document end element.
            Body docbody = doc.MainDocumentPart.Document.Body;

            // Create a header/footer section property entry.
            SectionProperties sectionProps = new SectionProperties();

            // Create a new footer part.
            FooterPart part =
                mainPart.AddNewPart<FooterPart>();

            // Add a new footer to the part.
            //Page <PAGE>
            Footer footer1 = new Footer();

            // Insert a count for pages.
            //3 of 3
            SdtBlock sdtBlock1 = new SdtBlock();
            // Builds a footer part that shows "Page N of M", centered, and appends a new sectPr
            // with a default footerReference to the end of the body. The part's relationship id is
            // returned so the caller can refer to it again.
            SdtContentBlock sdtContentBlock1 = new SdtContentBlock();
            SdtBlock sdtBlock2 = new SdtBlock();
            SdtContentBlock sdtContentBlock2 = new SdtContentBlock();
            Paragraph paragraph1 = new Paragraph();
            ParagraphProperties paragraphProperties1 = new ParagraphProperties();
            ParagraphStyleId paragraphStyleId1 = new ParagraphStyleId() { Val = "Footer" };
            // Centers the page text. The "Footer" style id is referenced by name only.
            Justification justification1 = new Justification() { Val = JustificationValues.Center };

            paragraphProperties1.Append(paragraphStyleId1);
            paragraphProperties1.Append(justification1);
            Run run1 = new Run();
            // Preserve keeps the trailing space in "Page " and the spaces around " of ", which
            // would otherwise be dropped as insignificant whitespace.
            Text pageText = new Text() { Space = SpaceProcessingModeValues.Preserve };
            pageText.Text = "Page ";

            run1.Append(pageText);

            Run run2 = new Run();
            // A complex field is a sequence of runs: a begin marker, the field code (PAGE), a
            // separate marker, the result text, and an end marker. Word recalculates the result
            // when it updates fields.
            FieldChar fieldChar1 = new FieldChar() { FieldCharType = FieldCharValues.Begin };

            run2.Append(fieldChar1);

            Run run3 = new Run();
            FieldCode fieldCode2 = new FieldCode() { Space = SpaceProcessingModeValues.Preserve };
            fieldCode2.Text = "PAGE ";

            run3.Append(fieldCode2);

            Run run4 = new Run();
            FieldChar fieldChar2 = new FieldChar() { FieldCharType = FieldCharValues.Separate };

            run4.Append(fieldChar2);

            Run run5 = new Run();
            Text text1 = new Text();
            // The run between the separate and end markers holds the stored result text of the
            // PAGE field.
            text1.Text = "2";
            run5.Append(text1);

            Run run6 = new Run();
            FieldChar fieldChar3 = new FieldChar() { FieldCharType = FieldCharValues.End };

            run6.Append(fieldChar3);

            Run run7 = new Run();
            Text ofText = new Text() { Space = SpaceProcessingModeValues.Preserve };
            ofText.Text = " of ";

            run7.Append(ofText);

            Run run8 = new Run();
            FieldChar fieldChar4 = new FieldChar() { FieldCharType = FieldCharValues.Begin };

            run8.Append(fieldChar4);

            Run run9 = new Run();
            FieldCode fieldCode4 = new FieldCode() { Space = SpaceProcessingModeValues.Preserve };
            // The second field uses the same begin, code, separate, result and end pattern, with
            // the NUMPAGES code for the total page count.
            fieldCode4.Text = "NUMPAGES  ";

            run9.Append(fieldCode4);

            Run run10 = new Run();
            FieldChar fieldChar5 = new FieldChar() { FieldCharType = FieldCharValues.Separate };

            run10.Append(fieldChar5);

            Run run11 = new Run();
            Text text2 = new Text();
            text2.Text = "2";
            run11.Append(text2);

            Run run12 = new Run();
            FieldChar fieldChar6 = new FieldChar() { FieldCharType = FieldCharValues.End };

            run12.Append(fieldChar6);

            // The runs must stay in this order. Changing it would break the field structure or
            // move the "Page" and "of" text.
            paragraph1.Append(paragraphProperties1);
            paragraph1.Append(run1);
            paragraph1.Append(run2);
            paragraph1.Append(run3);
            paragraph1.Append(run4);
            paragraph1.Append(run5);
            paragraph1.Append(run6);
            paragraph1.Append(run7);
            paragraph1.Append(run8);
            paragraph1.Append(run9);
            paragraph1.Append(run10);
            paragraph1.Append(run11);
            paragraph1.Append(run12);

            // The paragraph is wrapped in two nested content-control blocks, an SdtBlock inside
            // the content of another SdtBlock.
            sdtContentBlock1.Append(paragraph1);

            sdtBlock2.Append(sdtContentBlock1);

            sdtContentBlock2.Append(sdtBlock2);

            sdtBlock1.Append(sdtContentBlock2);

            footer1.Append(sdtBlock1);

            // Assigning the Footer element puts this content in the footer part.
            part.Footer = footer1;

            // Get Id of the footerPart.
            string id = mainPart.GetIdOfPart(part);

            // Create a reference (rId) for the footer part, and add it to the FooterReference of the Word document.
            FooterReference footerRef = new FooterReference() { Type = HeaderFooterValues.Default, Id = id };
            // The new sectPr holds only this footer reference and is appended as the last child of
            // the body.
            sectionProps.Append(footerRef);
            docbody.Append(sectionProps);
            return id;
        }
        /// <summary>
        /// Appends a table to the given document
        /// </summary>
        /// <param name="xw">The XmlWriter object for the target output file</param>
        /// <param name="ns">The WordprocessML namespace used by OpenXML</param>
        /// <param name="conn">The sqlite connection</param>
        /// <param name="omitZeroCounts">Omit rows that have zero counts</param>
        public static void InsertSummaryTable(XmlWriter xw, string ns, SQLiteConnection conn, bool omitZeroCounts)
        {
            // These totals include only the rows that are actually printed. When omitZeroCounts
            // filters a row out, its counts are left out of the Totals line as well.
            int errorsTotal = 0;
            int errMessagesTotal = 0;
            int warnsTotal = 0;
            int warnMessagesTotal = 0;
            int skipsTotal = 0;
            // select edit name, counts of error, warn, skip, error mess, warn mess, skip, suppress, synerror from editsummaries
            string sql = "select editname, errors, warns, skips, error_messages, warning_messages, skipped, suppressed, syntax_error from editsummaries ORDER BY editname COLLATE NOCASE;";
            // Open a table
            xw.WriteStartElement("tbl", ns);
            // The table properties set the width and borders before any row is written. tblPr must
            // come first inside w:tbl.
            xw.WriteStartElement("tblPr", ns);
            xw.WriteStartElement("tblW", ns);
            // Table widths of type pct are in fiftieths of a percent, so 5000 makes the table span
            // the full text width.
            xw.WriteAttributeString("w", ns, "5000");
            xw.WriteAttributeString("type", ns, "pct");
            xw.WriteEndElement(); // End of tblW element
            // The outer borders are set to none on all four sides.
            xw.WriteStartElement("tblBorders", ns);
            xw.WriteStartElement("top", ns);
            xw.WriteAttributeString("val", ns, "none");
            xw.WriteEndElement(); // End of top element
            xw.WriteStartElement("left", ns);
            xw.WriteAttributeString("val", ns, "none");
            xw.WriteEndElement(); // End of left element
            xw.WriteStartElement("bottom", ns);
            xw.WriteAttributeString("val", ns, "none");
            xw.WriteEndElement(); // End of bottom element
            xw.WriteStartElement("right", ns);
            xw.WriteAttributeString("val", ns, "none");
            xw.WriteEndElement(); // End of right element
            xw.WriteEndElement(); // End of tblBorders element
            xw.WriteEndElement(); // End of tblPr

            // The two header rows form stacked column titles. Error and Warning each cover a Recs
            // column and a Message column, which lines up with the six cells of each data row.
            List<string> columns = ("Edit Name,Error,Error,Warning,Warning,Skips".Split(',')).ToList<string>();
            AddTableRow(xw,ns, columns);
            // The second header row has five cells. Its first cell is blank because the column
            // under "Edit Name" needs no second title.
            columns = (",Recs,Message,Recs,Message".Split(',')).ToList<string>();
            AddTableRow(xw,ns, columns);
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
            {
                SQLiteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    string editName = "";
                    int errors = 0;
                    int warns = 0;
                    int skips = 0;
                    int errMessages = 0;
                    int warnMessages = 0;
                    int skipMessages = 0;
                    int suppresses = 0;
                    int synerrors = 0;

                    // The query selects nine columns, so this check passes for every row, and all
                    // nine are read by position.
                    if (r.FieldCount >= 5)
                    {
                        editName = r.GetString(0);
                        errors = r.GetInt32(1);
                        warns = r.GetInt32(2);
                        skips = r.GetInt32(3);
                        errMessages = r.GetInt32(4);
                        warnMessages = r.GetInt32(5);
                        skipMessages = r.GetInt32(6);
                        suppresses = r.GetInt32(7);
                        synerrors = r.GetInt32(8);
                        // With omitZeroCounts set, a row is kept only when errors, warns or skips
                        // is non-zero. Message counts play no part: a row with 0, 0, 0 and three
                        // error messages is omitted.
                        if ((!omitZeroCounts) || (errors != 0) || (warns != 0) || (skips != 0))
                        {
                            // The cell order is name, error recs, error messages, warning recs,
                            // warning messages, skips, matching the header rows.
                            columns = new List<string>(new string[] { editName, errors.ToString(), errMessages.ToString(), warns.ToString(), warnMessages.ToString(), skips.ToString() });
                            AddTableRow(xw, ns,columns);
                            errorsTotal += errors;
                            errMessagesTotal += errMessages;
                            warnsTotal += warns;
                            warnMessagesTotal += warnMessages;
                            skipsTotal += skips;
                        }
                    }
                }

                r.Close();
            }
            // A row of four empty cells puts space between the data rows and the totals.
            columns = new List<string>(new string[] { "", "", "", "" });
            AddTableRow(xw, ns,columns);
            // The Totals row uses the same six-cell order as the data rows.
            columns = new List<string>(new string[] { "Totals", errorsTotal.ToString(), errMessagesTotal.ToString(), warnsTotal.ToString(), warnMessagesTotal.ToString(), skipsTotal.ToString() });
            AddTableRow(xw, ns, columns);
            // Close the table
            xw.WriteEndElement();
        }
        /// <summary>
        /// Appends a row to an open Table for the given document
        /// </summary>
        /// <param name="xw">The XmlWriter for writing the report</param>
        /// <param name="ns">The WordprocessML Namespace</param>
        /// <param name="rowValues">A List of the row values</param>
        public static void AddTableRow(XmlWriter xw, string ns, List<string>rowValues)
        {
            // Open a row
            xw.WriteStartElement("tr", ns);
            // The row height rule "exact" fixes the height at 288 twentieths of a point (14.4 pt),
            // whatever the cell content.
            xw.WriteStartElement("trPr", ns);
            xw.WriteStartElement("trHeight", ns);
            xw.WriteAttributeString("hRule", ns, "exact");
            xw.WriteAttributeString("val", ns,"288");
            xw.WriteEndElement();
            xw.WriteEndElement();

            // One cell is written per list entry, so rows can have different cell counts. Each
            // cell holds one paragraph with one run of text.
            foreach(string val in rowValues)
            {
                // Add a cell
                xw.WriteStartElement("tc", ns);
                xw.WriteStartElement("p", ns);
                xw.WriteStartElement("r", ns);
                xw.WriteStartElement("t", ns);
                xw.WriteValue(val);
                xw.WriteEndElement();
                xw.WriteEndElement();
                xw.WriteEndElement();
                xw.WriteEndElement();
            }
            // Closes the w:tr opened at the top. The caller still owns the surrounding w:tbl.
            xw.WriteEndElement();
        }
        public static void WriteTextToDoc(XmlWriter xw, string ns, string value)
        {
            // Writes a w:t inside whatever element is currently open, so the caller must already
            // have a w:r open. WriteValue escapes XML special characters in the text.
            xw.WriteStartElement("t", ns);
            xw.WriteValue(value);
            xw.WriteEndElement();
        }
        public static void WriteParagraphToDoc(XmlWriter xw, string ns, string style, string text)
        {
            // Writes a complete paragraph holding a single run. An empty or null style writes no
            // pPr, so the paragraph takes the document's default style.
            xw.WriteStartElement("p", ns);
            if(!String.IsNullOrEmpty(style))
            {
                ApplyStyleToParagraph(xw, ns, style);
            }
            xw.WriteStartElement("r", ns);

            WriteTextToDoc(xw, ns, text);

            xw.WriteEndElement();
            xw.WriteEndElement();
        }
        public static void ApplyStyleToParagraph(XmlWriter xw, string ns, string style)
        {
            // pPr must be the first child of w:p. Callers call this right after opening the
            // paragraph, before any run.
            xw.WriteStartElement("pPr", ns);
            xw.WriteStartElement("pStyle", ns);
            xw.WriteAttributeString("val", ns, style);
            xw.WriteEndElement();
            xw.WriteEndElement();
        }
        public static void WriteParagraphBreak(XmlWriter xw, string ns)
        {
           // A w:br with no type attribute is a line break inside the current run, so the text
           // continues in the same paragraph. The caller must have a run open.
           xw.WriteStartElement("br", ns);
           xw.WriteEndElement();
        }
        public static void WritePageBreak(XmlWriter xw, string ns)
        {
            // The type attribute page turns the break into a page break; it sits in a run of its
            // own paragraph.
            xw.WriteStartElement("p", ns);
            // This writes a complete paragraph, so the caller must close any open run and
            // paragraph first, since w:p elements cannot nest.
            xw.WriteStartElement("r", ns);
            xw.WriteStartElement("br", ns);
            xw.WriteAttributeString("type", ns, "page");
            xw.WriteEndElement();
            xw.WriteEndElement();
            xw.WriteEndElement();
        }
    }
}

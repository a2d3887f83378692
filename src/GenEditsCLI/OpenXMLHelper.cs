using System;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using O = DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace GenEditsCLI
{
    /// <summary>
    /// Helpers that build and copy paragraph styles in a Word package through the Open XML SDK;
    /// every method works on the main document part's style definitions.
    /// </summary>
    public static class OpenXMLHelper
    {
        /// <summary>
        /// Adds a custom paragraph style unless one with the same id, or a paragraph style with the
        /// same display name, already exists, so repeated calls never append duplicates.
        /// </summary>
        public static void AddStyleToDocument(WordprocessingDocument doc, string styleid, string stylename, bool isBold, bool isItalic, string font, string fontsize, string colorval, string indentval, string nextParagraphStyle)
        {
            StyleDefinitionsPart stylePart = doc.MainDocumentPart.StyleDefinitionsPart;

            if (stylePart == null)
            {
                // A package without a styles part gets a fresh empty one, so the new style can be
                // appended straight away without a lookup.
                stylePart = AddStylesPartToPackage(doc);
                AddNewStyle(stylePart, styleid, stylename, isBold, isItalic, font, fontsize, colorval, indentval, nextParagraphStyle);
            }
            else
            {
                if (!IsStyleIdInDocument(doc, styleid))
                {
                    // A paragraph style with this display name but a different id counts as
                    // present; the found id is kept only in the local variable and the caller
                    // never sees it.
                    string styleidFromName = GetStyleIdFromStyleName(doc, stylename);
                    if (styleidFromName == null)
                        AddNewStyle(stylePart, styleid, stylename, isBold, isItalic, font, fontsize, colorval, indentval, nextParagraphStyle);
                    else
                        styleid = styleidFromName;
                }
            }
        }

        public static void ApplyStyleToParagraph(WordprocessingDocument doc, string styleid, string stylename, Paragraph p)
        {
            // If the paragraph has no ParagraphProperties object, create one.
            if (p.Elements<ParagraphProperties>().Count() == 0)
                p.PrependChild(new ParagraphProperties());

            // Get the paragraph properties element of the paragraph.
            ParagraphProperties pPr = p.Elements<ParagraphProperties>().First();

            // Set the style of the paragraph.
            pPr.ParagraphStyleId = new ParagraphStyleId() { Val = styleid };
        }

        /// <summary>
        /// Matches on both id and paragraph type, so a character or table style sharing the id is
        /// ignored. Expects the styles part to exist.
        /// </summary>
        public static bool IsStyleIdInDocument(WordprocessingDocument doc, string styleid)
        {
            // Get access to the Styles element for this document.
            Styles s = doc.MainDocumentPart.StyleDefinitionsPart.Styles;

            // Check that there are styles and how many.
            int n = s.Elements<Style>().Count();
            if (n == 0)
                return false;

            // Look for a match on styleid.
            Style style = s.Elements<Style>().Where(st => st.StyleId == styleid && st.Type == StyleValues.Paragraph).FirstOrDefault();
            if (style == null)
                return false;

            return true;
        }

        /// <summary>
        /// Returns null when no paragraph style carries this exact, case-sensitive display name.
        /// </summary>
        public static string GetStyleIdFromStyleName (WordprocessingDocument doc, string styleName)
        {
            StyleDefinitionsPart stylePart = doc.MainDocumentPart.StyleDefinitionsPart;
            // The cast assumes every StyleName sits directly inside a Style element, which the
            // styles schema requires.
            string styleId = stylePart.Styles.Descendants<StyleName>()
                .Where(s => s.Val.Value.Equals(styleName) && ((Style)s.Parent).Type == StyleValues.Paragraph)
                .Select(n => ((Style)n.Parent).StyleId).FirstOrDefault();

            return styleId;
        }

        /// <summary>
        /// Builds a custom paragraph style based on "Normal" and appends it, without checking for
        /// an existing id; callers that need that check go through AddStyleToDocument.
        /// </summary>
        public static void AddNewStyle(StyleDefinitionsPart styleDefinitionsPart, string styleid, string stylename, bool isBold, bool isItalic, string font, string fontsize, string colorval, string indentation, string nextParagraphStyle)
        {
            // Get access to the root element of the styles part.
            Styles styles = styleDefinitionsPart.Styles;

            // Create a new paragraph-based style and specify the style ID.
            Style style = new Style()
            {
                Type = StyleValues.Paragraph,
                StyleId = styleid,
                CustomStyle = true
            };

            // Create and add the child elements (properties of the style).
            StyleName styleName1 = new StyleName() { Val = stylename };
            BasedOn basedOn1 = new BasedOn() { Val = "Normal" };
            // The next style id is written as given, with no check that a style with that id
            // exists.
            NextParagraphStyle nextParagraphStyle1 = new NextParagraphStyle() { Val = nextParagraphStyle };

            style.Append(styleName1);
            style.Append(basedOn1);
            style.Append(nextParagraphStyle1);

            // Create the StyleRunProperties object and specify some of the run properties.
            StyleRunProperties styleRunProperties1 = new StyleRunProperties();
            if (isBold)
            {
                Bold bold2 = new Bold();
                styleRunProperties1.Append(bold2);
            }

            if (isItalic)
            {
                Italic italic2 = new Italic();
                styleRunProperties1.Append(italic2);
            }

            // Specify a character based on textual color, font, size
            Color color1 = new Color() { Val = colorval };      // String
            // Only the Ascii font slot is set; East Asian and complex-script text keep the fonts
            // they inherit.
            RunFonts font1 = new RunFonts() { Ascii = font };   // String
            // Font size is in half-points, so "24" gives 12 pt.
            FontSize fontSize1 = new FontSize() { Val = fontsize };   // String

            if (!String.IsNullOrEmpty(colorval))
            {
                styleRunProperties1.Append(color1);
            }
            styleRunProperties1.Append(font1);
            styleRunProperties1.Append(fontSize1);

            // Specify paragraph properties
            // Create a ParagraphProperties object and specify some paragraph properties.
            ParagraphProperties p = new ParagraphProperties();
            // Indentation is in twentieths of a point; "720" indents the left edge by half an
            // inch.
            if (!string.IsNullOrEmpty(indentation))
            {
                Indentation indent1 = new Indentation();
                indent1.Left = indentation;    // String
                p.Append(indent1);
            }

            // Spacing values are in twentieths of a point: 100 gives 5 pt before and after. With
            // the Auto rule, Line is in 240ths of a line, so 200 is about 0.83 line spacing.
            SpacingBetweenLines s = new SpacingBetweenLines()
            {
                Before = "100",
                After = "100",
                Line = "200",
                LineRule = LineSpacingRuleValues.Auto
            };
            p.Append(s);

            // Add the run properties and paragraph properties to the style.
            style.Append(styleRunProperties1);
            style.Append(p);

            // Add the style to the styles part.
            styles.Append(style);
        }

        /// <summary>
        /// Copies a paragraph style by id from the template into the target styles part; a missing
        /// id leaves the target unchanged.
        /// </summary>
        public static void AddNewStyleFromTemplate (StyleDefinitionsPart styleDefinitionsPart, string styleid, WordprocessingDocument templateDoc)
        {
            StyleDefinitionsPart stylesPart = templateDoc.MainDocumentPart.StyleDefinitionsPart;

            if (IsStyleIdInDocument(templateDoc, styleid))
            {
                Style s = GetStyleFromDocument(templateDoc, styleid);
                try
                {
                    // A deep clone is needed because an element can belong to only one tree. Any
                    // failure here is swallowed, so the style is silently not copied.
                    styleDefinitionsPart.Styles.Append(s.CloneNode(true));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Returns null when the document has no styles or no paragraph style with this id.
        /// </summary>
        public static Style GetStyleFromDocument (WordprocessingDocument doc, string styleid)
        {
            // Get access to the Styles element for this document.
            Styles s = doc.MainDocumentPart.StyleDefinitionsPart.Styles;

            // Check that there are styles and how many.
            int n = s.Elements<Style>().Count();
            if (n == 0)
                return null;

            // Look for a match on styleid.
            return s.Elements<Style>().Where(st => st.StyleId == styleid && st.Type == StyleValues.Paragraph).FirstOrDefault();
        }

        // Add a StylesDefinitionsPart to the document. Returns a reference to it.
        public static StyleDefinitionsPart AddStylesPartToPackage(WordprocessingDocument doc)
        {
            StyleDefinitionsPart part = doc.MainDocumentPart.AddNewPart<StyleDefinitionsPart>();
            Styles root = new Styles();
            // Saving writes the empty root into the new part, so later reads of part.Styles find
            // an element to append to.
            root.Save(part);
            return part;
        }
    }
}

/*
 * Loads the example metafile directly through the geplus5 Metafile class, without starting the
 * program, and checks what it reads: a single layout with its fields keyed by field number, and
 * two edit sets whose edits keep their order. An empty WorkspaceFileName must come back naming a
 * file that the load created.
 */
using geplus5;

namespace GenEditsCLI.Tests
{
    public class MetafileTests
    {
        [Fact]
        public void LoadReadsLayoutsAndEditSetsOfTheExample()
        {
            using var runner = new ProgramRunner();
            Metafile mf = new Metafile { FileName = runner.MetafilePath, WorkspaceFileName = "" };

            Assert.True(mf.Load());

            Assert.True(File.Exists(mf.WorkspaceFileName));
            Layout layout = Assert.Single(mf.Layouts);
            Assert.Equal(("PATREC", "Patient Record", "SAMPLE"), (layout.tag, layout.name, layout.agency));
            // Field numbers are the dictionary keys, so they are sorted here before comparing.
            Assert.Equal(new[] { 10, 20, 220, 240, 400 }, layout.Fields.Keys.OrderBy(k => k));
            Field dob = layout.Fields[240];
            Assert.Equal(("Date of Birth", 10, 8, "Digits"), (dob.name, dob.startPosition, dob.length, dob.datatype));
            Assert.Equal(22, layout.Length());

            Assert.Equal(new[] { "Demographic Edits", "Tumor Edits" }, mf.Editsets.Select(s => s.name));
            EditSet demog = mf.Editsets[0];
            Assert.Equal("DEMOG", demog.tag);
            Assert.Equal(new[] { "Date of Birth (Blank)", "Patient ID, Sex (Blank)", "Sex (Blank)" }, demog.edits.Select(e => e.name));
            Edit idsex = demog.edits[1];
            Assert.Equal("IDSEX", idsex.tag);
            // Referenced field numbers keep the edit's own order, 220 before 20, not a sorted one.
            Assert.Equal(new[] { 220, 20 }, idsex.referencedFieldNumbers);
            // IDSEX belongs to both edit sets.
            Assert.Equal(new[] { "IDSEX", "SITE01" }, mf.Editsets[1].edits.Select(e => e.tag));
        }
    }
}

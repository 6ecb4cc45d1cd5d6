/*
 * Checks how local points and forms are written into the main sheet. UpsertInSheet, driven through
 * TestEnvironment.Download, rewrites a row whose first cell holds a known entity id, leaves rows
 * without an id alone and appends the rest below. It refuses a sheet whose header row differs from
 * ColumnHeaders or is one column short. CleanSheet is run on an in-memory block built from
 * ToExcelRow rows, with a blank row inserted and one entity picked out. Each test logs in and
 * resyncs first, so the database holds the sample service's data.
 */
using System;
using System.Linq;
using DrateVex.Core;
using DrateVex.Core.EntityLogic;
using DrateVex.Core.EntityLogic.Annotations;
using Evnovo.Api.Model.Annotations;
using Xunit;

namespace DrateVex.Tests
{
    public class DownloadTests
    {
        [Fact]
        public void UpsertInSheetRewritesKnownRowsInPlaceAndAppendsTheOthers()
        {
            var logic = new NoteBaseLogic(TestEnvironment.Login(), false);
            TestEnvironment.ResyncAll();
            var sheet = TestEnvironment.NewSheet(logic.ColumnHeaders());
            using (var db = TestEnvironment.OpenDatabase())
            {
                var paint = db.Notes.FindOne(x => x.Subject == "Paint missing on door");
                // Row 2 names the paint note by id but holds a stale subject, so the download has
                // to overwrite it in place.
                sheet.Cells[2, 1].Value2 = paint.Id.ToString();
                sheet.Cells[2, NoteBaseLogic.ColSubject + 1].Value2 = "old subject";
                // Row 3 has no id, so it stands for a row the user typed and must survive the
                // download.
                sheet.Cells[3, NoteBaseLogic.ColSubject + 1].Value2 = "a row of the user";

                TestEnvironment.Download(sheet, db, logic);

                Assert.Equal("Paint missing on door", TestEnvironment.Row(sheet, 2)[NoteBaseLogic.ColSubject]);
                Assert.Equal("a row of the user", TestEnvironment.Row(sheet, 3)[NoteBaseLogic.ColSubject]);
                // The other three entities are appended as rows 4 to 6. Their order is not
                // checked, so the subjects are compared sorted.
                var rows = Enumerable.Range(4, 3).Select(x => TestEnvironment.Row(sheet, x)).ToList();
                Assert.Equal(new[] { "Crack in slab", "Door misaligned", "Weekly safety check" }, rows.Select(x => x[NoteBaseLogic.ColSubject]).OrderBy(x => x));
                var crack = rows.Single(x => (string)x[NoteBaseLogic.ColSubject] == "Crack in slab");
                Assert.Equal(new object[] { "Point", "Harbour Offices", "Site visit 1" }, crack.Skip(NoteBaseLogic.ColType).Take(3));
                Assert.Equal(new object[] { "Structure", "Concrete" }, crack.Skip(NoteBaseLogic.ColCategory).Take(2));
                Assert.Equal(new object[] { "Level 1", "Room 101", "Inside" }, crack.Skip(NoteBaseLogic.ColParentCell).Take(3));
                Assert.Equal("Plans > Ground floor.pdf", crack[NoteBaseLogic.ColDocs]);
                var form = rows.Single(x => (string)x[NoteBaseLogic.ColSubject] == "Weekly safety check");
                Assert.Equal(new object[] { "Form", "Harbour Offices", "Site visit 1", "Checklist", "Safety checklist" }, form.Skip(NoteBaseLogic.ColType).Take(5));
                Assert.Equal("[inaccessible] > Photo 1.jpg", form[NoteBaseLogic.ColDocs]);
                // Nothing is written past the appended rows.
                Assert.Null(TestEnvironment.Row(sheet, 7)[0]);

                // Renaming one header makes the header row differ from ColumnHeaders, which must
                // make the download throw.
                sheet.Cells[1, 3].Value2 = "Number";
                var error = Assert.Throws<Exception>(() => TestEnvironment.Download(sheet, db, logic));
                Assert.Equal(Translation.SHEET_NOT_COMPATIBLE, error.Message);

                // With its last column cleared, the sheet reads one column short of the headers.
                var narrow = TestEnvironment.NewSheet(logic.ColumnHeaders().Take(logic.ColumnCount() - 1).ToArray());
                narrow.Cells[2, NoteBaseLogic.ColSubject + 1].Value2 = "a row of the user";
                error = Assert.Throws<Exception>(() => TestEnvironment.Download(narrow, db, logic));
                Assert.Equal(Translation.SHEET_NOT_COMPATIBLE, error.Message);
            }
        }

        [Fact]
        public void CleanSheetDropsEmptyRowsAndThePickedOnes()
        {
            var logic = new NoteBaseLogic(TestEnvironment.Login(), false);
            TestEnvironment.ResyncAll();
            using (var db = TestEnvironment.OpenDatabase())
            {
                var rows = db.Notes.FindAll().OrderBy(x => x.CodeNum).ToList().Select(x =>
                {
                    logic.LocalPathToLoad(db, x);
                    return logic.ToExcelRow(db, x);
                }).ToList();
                // An all-null row is put second, among the notes ordered by code number, so that
                // CleanSheet has an empty row to drop.
                rows.Insert(1, new object[logic.ColumnCount()]);
                var content = new object[rows.Count, logic.ColumnCount()];
                for (int i = 0; i < rows.Count; i++) Excel.SetRow(content, i, rows[i]);

                var module = new DownloadModule<NoteBase>(GlobalContext.ApiRequest, db, logic, x => { });
                // The predicate picks the crack note. Of the four rows, only the paint and door
                // notes should remain, in that order.
                var cleaned = module.CleanSheet(content, x => x.Subject == "Crack in slab");

                Assert.Equal(2, cleaned.GetLength(0));
                Assert.Equal(new[] { "Paint missing on door", "Door misaligned" }, new[] { cleaned[0, NoteBaseLogic.ColSubject], cleaned[1, NoteBaseLogic.ColSubject] });
            }
        }
    }
}

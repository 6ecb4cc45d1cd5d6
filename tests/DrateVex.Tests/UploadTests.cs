/*
 * Checks the upload of sheet rows to the service. New rows are created, and a changed row is sent
 * as an update of only its changed properties. Ids, versions and codes are written back into the
 * sheet. Rows that fail are collected with their sheet line, and five failures abort the upload.
 * Each test logs in, resyncs and edits a sheet through the Excel stub. Upload reads the range,
 * uploads it and writes the block back, and OnService reads the saved service data to see what
 * reached it.
 */
using System;
using System.Linq;
using DrateVex.Core;
using DrateVex.Core.EntityLogic;
using DrateVex.Core.EntityLogic.Annotations;
using DrateVex.Core.Helpers;
using Evnovo.Api.Http;
using Evnovo.Api.Model.Annotations;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace DrateVex.Tests
{
    public class UploadTests
    {
        private static UploadModule<NoteBase> Upload(Worksheet sheet, Database db, NoteBaseLogic logic)
        {
            // As UploadViewModel does: the range is read, uploaded, then written back whole.
            Range range = Excel.GetRange(sheet, 1, 1, -1, logic.ColumnCount());
            object[,] data = range.Value2;
            var upload = new UploadModule<NoteBase>(GlobalContext.ApiRequest, db, logic, x => { });
            upload.UploadToEvnovo(new CancelationToken(), data);
            range.Value2 = data;
            return upload;
        }

        /// <summary>
        /// Reads the note with this id straight from the saved service data, across all its
        /// projects.
        /// </summary>
        private static Note OnService(Guid id) => ServiceData.Load(GlobalContext.TestApiUrl).ProjectContents.Values.SelectMany(x => x.Notes).Single(x => x.Id == id);

        [Fact]
        public void UploadCreatesNewRowsAndSendsOnlyWhatChanged()
        {
            var logic = new NoteBaseLogic(TestEnvironment.Login(), false);
            TestEnvironment.ResyncAll();
            var sheet = TestEnvironment.NewSheet(logic.ColumnHeaders());
            using (var db = TestEnvironment.OpenDatabase())
            {
                TestEnvironment.Download(sheet, db, logic);
                // The download's row order is not fixed, so the paint note's row is found among
                // rows 2 to 5.
                int edited = Enumerable.Range(2, 4).Single(x => (string)TestEnvironment.Row(sheet, x)[NoteBaseLogic.ColSubject] == "Paint missing on door");
                var before = TestEnvironment.Row(sheet, edited);
                sheet.Cells[edited, NoteBaseLogic.ColSubject + 1].Value2 = "Paint still missing";
                // The creation date has no property name, so its change is not sent.
                sheet.Cells[edited, NoteBaseLogic.ColDate + 1].Value2 = 1.0;
                // A point and a form are added as rows 6 and 7, below the four downloaded rows.
                var newRows = new object[2, logic.ColumnCount()];
                Excel.SetRow(newRows, 0, new object[] { null, null, null, "Point", "River School", "Handover", null, null, "Finishes", "Paint", "Wall scratched", "Open" });
                Excel.SetRow(newRows, 1, new object[] { null, null, null, "Form", "Harbour Offices", "Snag list", "Checklist", "Safety checklist", null, null, "Friday check" });
                Excel.GetRange(sheet, 6, 1, 2, logic.ColumnCount()).Value2 = newRows;

                var upload = Upload(sheet, db, logic);

                Assert.Empty(upload.Errors);
                Assert.Equal(2, upload.CreatedEntities);
                Assert.Equal(1, upload.UpdatedEntities);
                var after = TestEnvironment.Row(sheet, edited);
                // The id and code stay, and the second cell becomes 2.0, matching the service's
                // version 2 checked at the end.
                Assert.Equal(new object[] { before[0], 2.0, before[NoteBaseLogic.ColCode] }, after.Take(3));
                Assert.Equal("Paint still missing", after[NoteBaseLogic.ColSubject]);
                // The edited date is not kept: the cell again holds the downloaded value.
                Assert.Equal(before[NoteBaseLogic.ColDate], after[NoteBaseLogic.ColDate]);
                Assert.Equal("Paint still missing", OnService(Guid.Parse((string)before[0])).Subject);

                var created = TestEnvironment.Row(sheet, 6);
                var onService = OnService(Guid.Parse((string)created[0]));
                // The new point gets version 1 and code number 6.
                Assert.Equal(new object[] { 1.0, 6.0 }, created.Skip(1).Take(2));
                Assert.Equal("Wall scratched", onService.Subject);
                // The issue type is found from the subcategory cell, Paint.
                Assert.Equal("Paint", db.IssueTypes.FindById(onService.IssueType.Id).Description);
                Assert.Equal("Wall scratched", db.Notes.FindById(onService.Id).Subject);
                var form = db.Forms.FindById(Guid.Parse((string)TestEnvironment.Row(sheet, 7)[0]));
                // The new form gets the two questions, each in its single section.
                Assert.Equal(new[] { "Helmets worn?", "Fire exits clear?" }, form.Items.Select(x => x.Question));
                Assert.All(form.Items, x => Assert.Equal(form.Sections.Single().Id, x.SectionId));

                // A second upload of the unchanged sheet sends nothing, and the version on the
                // service stays 2.
                upload = Upload(sheet, db, logic);
                Assert.Equal(0, upload.CreatedEntities + upload.UpdatedEntities + upload.Errors.Count);
                Assert.Equal(2, OnService(Guid.Parse((string)before[0])).EntityVersion);
            }
        }

        [Fact]
        public void BadRowsAreReportedWithTheirLineAndFiveAbortTheUpload()
        {
            var logic = new NoteBaseLogic(TestEnvironment.Login(), false);
            TestEnvironment.ResyncAll();
            var sheet = TestEnvironment.NewSheet(logic.ColumnHeaders());
            var rows = new object[7, logic.ColumnCount()];
            // Only row index 1 names a real project; the other six name an unknown one and fail.
            for (int i = 0; i < 7; i++) Excel.SetRow(rows, i, new object[] { null, null, null, "Point", i == 1 ? "River School" : "Unknown project", "Kick-off", null, null, null, null, "Row " + i, "Open" });
            Excel.GetRange(sheet, 2, 1, 7, logic.ColumnCount()).Value2 = rows;
            using (var db = TestEnvironment.OpenDatabase())
            {
                var upload = Upload(sheet, db, logic);

                Assert.True(upload.Aborted);
                Assert.Equal(new[] { 2, 4, 5, 6, 7 }, upload.Errors.Select(x => x.Line));
                Assert.Equal("No project found with name 'Unknown project'", upload.Errors[0].Error.Message);
                Assert.Equal(1, upload.CreatedEntities);
                Assert.Null(TestEnvironment.Row(sheet, 8)[0]);

                var narrow = TestEnvironment.NewSheet(logic.ColumnHeaders().Take(logic.ColumnCount() - 1).ToArray());
                narrow.Cells[2, NoteBaseLogic.ColSubject + 1].Value2 = "Row 0";
                // A sheet one column short of the headers is refused as a whole.
                Assert.Equal(Translation.SHEET_NOT_COMPATIBLE, Assert.Throws<Exception>(() => Upload(narrow, db, logic)).Message);
            }
        }
    }
}

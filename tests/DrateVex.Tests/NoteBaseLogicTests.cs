/*
 * Checks how NoteBaseLogic reads sheet rows. FromExcelRow refusals are checked by their messages.
 * The link-to-categories flag given to the constructor changes who is put in charge and whether
 * NoteInCharge is reported as modified. Rows come from NewRow, one base row that each case
 * overrides cell by cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateVex.Core.EntityLogic.Annotations;
using Evnovo.Api.Model.Annotations;
using Xunit;

namespace DrateVex.Tests
{
    public class NoteBaseLogicTests
    {
        private static object[] NewRow(Dictionary<int, object> cells)
        {
            // The base row is a new point with no id in its first cell, a project, a meeting, a
            // subject and the status Open. It has 24 cells.
            var row = new object[] { null, null, null, "Point", "Harbour Offices", "Snag list", null, null, null, null, "Subject", "Open", null, null, null, null, null, null, null, null, null, null, null, null };
            foreach (var cell in cells) row[cell.Key] = cell.Value;
            return row;
        }

        [Fact]
        public void FromExcelRowRefusesIncompleteOrMisplacedRows()
        {
            var logic = new NoteBaseLogic(TestEnvironment.Login(), false);
            TestEnvironment.ResyncAll();
            using (var db = TestEnvironment.OpenDatabase())
            {
                // Each case overrides only the cells that break one rule, so the message shows
                // which check refused the row.
                Exception Refused(Dictionary<int, object> cells) => Assert.ThrowsAny<Exception>(() => logic.FromExcelRow(db, NewRow(cells)));

                Assert.Equal("Subcategory cannot be empty if category isn't", Refused(new Dictionary<int, object> { [NoteBaseLogic.ColCategory] = "Structure" }).Message);
                Assert.Equal("Room (lvl 2) cannot be empty if (lvl 1) isn't", Refused(new Dictionary<int, object> { [NoteBaseLogic.ColParentCell] = "Level 1" }).Message);
                Assert.Equal("Cannot add comments while creating entity", Refused(new Dictionary<int, object> { [NoteBaseLogic.ColComments] = "hello" }).Message);
                var paint = db.Notes.FindOne(x => x.Subject == "Paint missing on door");
                // With the paint note's id in the first cell, the row is an update, so naming
                // another project and its meeting must be refused.
                Assert.Equal("You cannot move from one project to another", Refused(new Dictionary<int, object> { [0] = paint.Id.ToString(), [NoteBaseLogic.ColProject] = "River School", [NoteBaseLogic.ColMeeting] = "Kick-off" }).Message);
                Assert.Equal("No status found with name 'Done'", Refused(new Dictionary<int, object> { [NoteBaseLogic.ColStatus] = "Done" }).Message);
            }
        }

        [Fact]
        public void WithLinkToCategoriesTheCategorysContactsAreInCharge()
        {
            var logic = new NoteBaseLogic(TestEnvironment.Login(), true);
            TestEnvironment.ResyncAll();
            using (var db = TestEnvironment.OpenDatabase())
            {
                var note = logic.FromExcelRow(db, NewRow(new Dictionary<int, object> { [NoteBaseLogic.ColCategory] = "Structure", [NoteBaseLogic.ColSubCategory] = "Steel", [NoteBaseLogic.ColInCharge] = "Dana Demo" }));
                // With Steel as subcategory, Alex Martin replaces the typed Dana Demo as the
                // person in charge. With Concrete, the typed name is kept.
                Assert.Equal(new[] { "Alex Martin" }, note.NoteInCharge.Select(x => x.Tag));

                note = logic.FromExcelRow(db, NewRow(new Dictionary<int, object> { [NoteBaseLogic.ColCategory] = "Structure", [NoteBaseLogic.ColSubCategory] = "Concrete", [NoteBaseLogic.ColInCharge] = "Dana Demo" }));
                Assert.Equal(new[] { "Dana Demo" }, note.NoteInCharge.Select(x => x.Tag));

                var changed = NewRow(new Dictionary<int, object> { [NoteBaseLogic.ColSubCategory] = "Steel" });
                // Changing only the subcategory reports the issue type and the modification date.
                // With the link on, NoteInCharge is reported too.
                Assert.Equal(new[] { "IssueType", "ModificationDate", "NoteInCharge" }, logic.ModifiedProperties(changed, NewRow(new Dictionary<int, object>())));
                // A logic built with no request and the link off leaves NoteInCharge out.
                Assert.Equal(new[] { "IssueType", "ModificationDate" }, new NoteBaseLogic(null, false).ModifiedProperties(changed, NewRow(new Dictionary<int, object>())));
            }
        }
    }
}

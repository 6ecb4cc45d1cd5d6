/*
 * Checks the full resync against the sample service. A resync fills the local database and clears
 * the sync lock. A later resync goes on from the stored tokens, so a local delete stands while a
 * note marked deleted on the service is removed. The second test cancels from the progress
 * callback and expects the lock to stay set with no project stored.
 */
using System;
using System.Linq;
using DrateVex.Core;
using DrateVex.Core.Helpers;
using DrateVex.Core.InternalDatabase;
using Evnovo.Api.Http;
using LiteDB;
using Xunit;

namespace DrateVex.Tests
{
    public class SyncTests
    {
        [Fact]
        public void FullResyncFillsTheDatabaseGoesOnFromItsTokensAndFollowsDeletions()
        {
            TestEnvironment.Login();
            TestEnvironment.ResyncAll();
            Guid crack, paint;
            using (var db = TestEnvironment.OpenDatabase())
            {
                Assert.Equal(new[] { "Harbour Offices", "River School" }, db.Projects.FindAll().Select(x => x.Name).OrderBy(x => x));
                Assert.Equal(4, db.Meetings.Count());
                Assert.Equal(3, db.Notes.Count());
                Assert.Single(db.Forms.FindAll());
                Assert.Equal(3, db.Documents.Count());
                Assert.Single(db.AttachedDocuments.FindAll());
                // The lock is clear once a resync has run to its end.
                Assert.False(db.SyncStatus.FindAll().Single().Lock);
                crack = db.Notes.FindOne(x => x.Subject == "Crack in slab").Id;
                // The stored references name the collections that hold their records.
                var included = db.Notes.Include(x => x.Status).Include(BsonExpression.Create("$.NoteDocuments[*].Document")).FindById(crack);
                Assert.Equal(new[] { "Open", "Ground floor.pdf" }, new[] { included.Status.Name, included.NoteDocuments.Single().Document.Name });
                paint = db.Notes.FindOne(x => x.Subject == "Paint missing on door").Id;
                // Gone only locally: a resync that starts from the stored tokens does not bring it back.
                db.Notes.Delete(paint);
            }

            var service = ServiceData.Load(GlobalContext.TestApiUrl);
            // The crack note is marked deleted in the saved service data with a fresh modification
            // stamp, so the next resync sees it as a change.
            var deleted = service.ProjectContents.Values.SelectMany(x => x.Notes).Single(x => x.Id == crack);
            deleted.Deleted = true;
            deleted.EntityModificationDate = service.Stamp();
            service.Save(GlobalContext.TestApiUrl);

            TestEnvironment.ResyncAll();
            using (var db = TestEnvironment.OpenDatabase())
            {
                // Only the door note is left: the crack note was deleted by the service and the
                // paint note by the local delete.
                Assert.Equal(new[] { "Door misaligned" }, db.Notes.FindAll().Select(x => x.Subject));
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task ACancelledResyncStopsAndLeavesTheLockSet()
        {
            var abort = new CancelationToken();
            // The progress callback sets Cancel when it is first called, so the resync stops
            // before any project is stored.
            await new SyncLogic(TestEnvironment.Login(), abort).FullResyncDatabase(x => abort.Cancel = true, Guid.Empty);
            using (var db = TestEnvironment.OpenDatabase())
            {
                Assert.True(db.SyncStatus.FindAll().Single().Lock);
                Assert.Equal(0, db.Projects.Count());
            }
        }
    }
}

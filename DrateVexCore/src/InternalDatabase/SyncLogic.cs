/*
 * Pulls changes from the EVNOVO service into the local LiteDB database, resuming each entity from
 * a continuation token kept in a SyncStatus record. FullResyncDatabase marks the status as locked,
 * then calls SyncEntity for three global collections and, for each requested project, twelve
 * project-dependent collections in a fixed order. SyncEntity gives a SyncService method the stored
 * token and a batch callback that writes or deletes items and advances the token in memory. The
 * shared CancelationToken is checked before each entity, inside each batch and between projects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evnovo.Api.Http;
using Evnovo.Api.Http.Services;
using Evnovo.Api.Model;
using Evnovo.Api.Model.Actors;
using Evnovo.Api.Model.Annotations;
using Evnovo.Api.Model.Documents;
using Evnovo.Api.Model.List;
using DrateVex.Core.Helpers;
using DrateVex.Core.InternalDatabase.Sync;
using LiteDB;
using Evnovo.Api.Model.Projects;
using Evnovo.Api.Model.Projects.Config;

namespace DrateVex.Core.InternalDatabase
{
    public class SyncLogic
    {
        private ApiRequest Evnovo;

        private CancelationToken AbortToken;

        /// <summary>
        /// The caller keeps the abort token and sets Cancel to stop a running sync; this class only
        /// reads it.
        /// </summary>
        public SyncLogic(ApiRequest api, CancelationToken abortToken)
        {
            Evnovo = api;
            AbortToken = abortToken;
        }
        /// <summary>
        /// Resynchronize the local Litedb database with EVNOVO servers
        /// </summary>
        /// <param name="progressCallback">an action called to inform UI of progression : the single sting param is the name of the entity traited</param>
        /// <param name="projectIds">the projects whose dependent entities are synchronized</param>
        /// <returns></returns>
        public async Task FullResyncDatabase(Action<string> progressCallback, params Guid[] projectIds)
        {
            // The path comes from the global context's current user alias, not from the api given
            // to the constructor; the using block disposes the database even if a sync call
            // throws.
            using (Database Db = new Database(Database.BuildDefaultPath(GlobalContext.ApiRequest.CurrentUser.Alias)))
            {
                //the progress callback allow notification to UI of progress
                progressCallback("Please wait while EVNOVO is synchronizing your data...");
                //load global status
                var metadatas = Db.SyncStatus.Find(x => true).ToList();
                // Only the first SyncStatus record is used; one is inserted on the first run so
                // later runs find their tokens.
                if (metadatas.Count() == 0)
                {
                    // create metadata file for first and later sync
                    SyncStatus firstS = new SyncStatus();
                    Db.SyncStatus.Insert(firstS);
                    metadatas.Add(firstS);
                }
                SyncStatus status = metadatas[0];
                // Lock is saved before any download, so a run that throws or is cancelled leaves
                // it set.
                status.Lock = true;
                Db.SyncStatus.Upsert(status);
                // initiate sync service
                SyncService syncService = new SyncService(Evnovo);
                // synchronize all entity with unique instance (so projectId null)
                await SyncEntity(status, "projects", Db.Projects, Guid.Empty, 0, 0, async (x, y) => { await syncService.SyncAllProjects(x, y); }, progressCallback);
                // Like the projects call, global entities pass Guid.Empty with i and N at 0, so
                // their tokens are keyed by the empty Guid's string and progress omits the project
                // prefix.
                await SyncEntity(status, "users", Db.Users, Guid.Empty, 0, 0, async (x, y) => { await syncService.SyncAllUsers(x, y); }, progressCallback);
                await SyncEntity(status, "form template", Db.FormTemplates, Guid.Empty, 0, 0, async (x, y) => { await syncService.SyncAllFormTemplates(x, y); }, progressCallback);
                //synchronize depending on project
                int N = projectIds.Length;
                // i starts at 1 for the progress text, so the array index is i - 1; with three ids
                // the messages run 1/3 to 3/3.
                for (int i = 1; i <= N && !AbortToken.Cancel; i++)
                {
                    progressCallback($"Loading project {i}/{N}");
                    Guid projectId = projectIds[i - 1];
                    // projectId is declared inside the loop, so each lambda captures that
                    // iteration's id.
                    await SyncEntity(status, "point status", Db.ProjectStatuses, projectId, i, N, async (x, y) => { await syncService.SyncAllProjectStatus(projectId, x, y); }, progressCallback);
                    await SyncEntity(status, $"lists", Db.Meetings, projectId, i, N, async (x, y) => { await syncService.SyncAllMeetings(projectId, x, y); }, progressCallback);
                    await SyncEntity(status, $"category (lvl 2)", Db.IssueTypes, projectId, i, N, async (x, y) => { await syncService.SyncAllIssueTypes(projectId, x, y); }, progressCallback);
                    await SyncEntity(status, $"category (lvl 1)", Db.Chapters, projectId, i, N, async (x, y) => { await syncService.SyncAllChapters(projectId, x, y); }, progressCallback);
                    await SyncEntity(status, $"documents", Db.Documents, projectId, i, N, async (x, y) => { await syncService.SyncAllFolderDocuments(projectId, x, y); }, progressCallback);
                    await SyncEntity(status, $"folders", Db.Folders, projectId, i, N, async (x, y) => { await syncService.SyncAllFolders(projectId, x, y); }, progressCallback);
                    await SyncEntity(status, $"room (lvl 2)", Db.SubCells, projectId, i, N, async (x, y) => { await syncService.SyncAllSubCells(projectId, x, y); }, progressCallback);
                    await SyncEntity(status, $"room (lvl 1)", Db.ParentCells, projectId, i, N, async (x, y) => { await syncService.SyncAllParentCells(projectId, x, y); }, progressCallback);
                    await SyncEntity(status, $"list participation", Db.ContactDetails, projectId, i, N, async (x, y) => { await syncService.SyncAllContactDetails(projectId, x, y); }, progressCallback);
                    await SyncEntity(status, $"point", Db.Notes, projectId, i, N, async (x, y) => { await syncService.SyncAllNotes(projectId, x, y); }, progressCallback);
                    await SyncEntity(status, $"form", Db.Forms, projectId, i, N, async (x, y) => { await syncService.SyncAllForms(projectId, x, y); }, progressCallback);
                    await SyncEntity(status, $"attached documents", Db.AttachedDocuments, projectId, i, N, async (x, y) => { await syncService.SyncAllAttachmentDocuments(projectId, x, y); }, progressCallback);

                }
                // Only an uncancelled run clears Lock and saves the status with the tokens
                // SyncEntity updated in memory.
                if (!AbortToken.Cancel)
                {
                    //reset everything
                    status.Lock = false;
                    //Save
                    Db.SyncStatus.Upsert(status);
                }
            }
        }

        /// <summary>
        /// entityName is both the progress label and the ContinuationTokens key, so renaming a
        /// label drops its saved token and restarts that entity from the default.
        /// </summary>
        private async Task SyncEntity<T>(SyncStatus syncStatus, string entityName, ILiteCollection<T> collection, Guid projectId, int i, int N, Func<string, SyncService.SyncBatchCallback<T>, Task> syncAll, Action<string> progressCallback) where T : Entity
        {
            if (AbortToken.Cancel) return;
            if (!syncStatus.ContinuationTokens.ContainsKey(entityName))
            {
                syncStatus.ContinuationTokens[entityName] = new Dictionary<string, string>();
            }
            // Tokens are kept per entity and per project id string; a missing pair starts from a
            // fixed default token.
            if (!syncStatus.ContinuationTokens[entityName].ContainsKey(projectId.ToString()))
            {
                syncStatus.ContinuationTokens[entityName][projectId.ToString()] = "2000-01-01T00:00:01.123Z";
            }
            string initialToken = syncStatus.ContinuationTokens[entityName][projectId.ToString()];
            int counter = 0;
            // The callback runs once per batch and counter persists across calls, so batches of
            // 100 then 40 items report 100 then 140.
            await syncAll(initialToken, delegate (SyncResult<T> result, ref bool cancel)
            {
                //insert result
                foreach (var item in result.Data)
                {
                    // On cancel the ref flag is set and this batch's token is not stored, so items
                    // already written stay while the token still points at the batch start.
                    if (AbortToken.Cancel)
                    {
                        cancel = true;
                        return;
                    }
                    // Items flagged Deleted are removed by Id instead of upserted.
                    if (!item.Deleted)
                        collection.Upsert(item);
                    else
                        collection.Delete(item.Id);
                }
                // The token advances only after the whole batch is applied; counter also counts
                // deleted items.
                syncStatus.ContinuationTokens[entityName][projectId.ToString()] = result.ContinuationToken;
                counter += result.Data.Count();
                if (AbortToken.Cancel)
                {
                    cancel = true;
                }
                else if (N != 0)
                {
                    // N is zero only for global entities, which get the shorter message below.
                    progressCallback.Invoke($"Loading project {i}/{N} - {entityName} : {counter} items loaded");
                }
                else
                {
                    progressCallback.Invoke($"{entityName} : {counter} items loaded");
                }
            });
        }
    }
}

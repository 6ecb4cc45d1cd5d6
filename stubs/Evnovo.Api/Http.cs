// Stand-in for the Evnovo service and its .NET client: the service's data lives in a JSON file of
// this machine (ServiceData), one for each API URL. See README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Evnovo.Api.Http.Utils;
using Evnovo.Api.Model;
using Evnovo.Api.Model.Actors;
using Evnovo.Api.Model.Annotations;
using Evnovo.Api.Model.Documents;
using Evnovo.Api.Model.List;
using Evnovo.Api.Model.Projects;
using Evnovo.Api.Model.Projects.Config;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Evnovo.Api.Http.Utils
{
    [Serializable]
    public class ApiException : Exception
    {
        public string Code { get; }
        public string Url { get; }

        public ApiException(string code, string url, string message) : base(message)
        {
            Code = code;
            Url = url;
        }
    }
}

namespace Evnovo.Api.Http
{
    public class ApiRequest
    {
        private readonly string Email;
        private readonly string Password;
        private readonly string ApiUrl;
        private readonly ILogger Logger;

        public User CurrentUser { get; private set; }

        public ApiRequest(string email, string password, Guid requesterId, string apiVersion, string apiUrl, ILogger logger)
        {
            Email = email;
            Password = password;
            ApiUrl = apiUrl;
            Logger = logger;
        }

        /// <summary>Returns the user whose email and password match, else null.</summary>
        public Task<User> Login()
        {
            return Call("POST login", anonymous: true, work: data =>
            {
                var account = data.Accounts.FirstOrDefault(x => x.Email == Email && x.Password == Password);
                CurrentUser = account == null ? null : data.Users.First(x => x.Id == account.UserId);
                return CurrentUser;
            });
        }

        public void Logout()
        {
            Logger.LogInformation("POST {0}/logout", ApiUrl);
            CurrentUser = null;
        }

        /// <summary>Stores a new point or form with a new code number at version 1.</summary>
        public Task<T> CreateEntity<T>(T entity, Guid projectId) where T : Entity
        {
            return Call($"POST {typeof(T).Name}", save: true, work: data =>
            {
                var list = data.ListOf<T>(projectId);
                if (list.Any(x => x.Id == entity.Id))
                {
                    throw new ApiException("409", ApiUrl, $"{typeof(T).Name} {entity.Id} already exists");
                }
                entity.EntityVersion = 1;
                entity.EntityCreationDate = DateTime.Now;
                entity.EntityModificationDate = data.Stamp();
                if (entity is NoteBase note)
                {
                    note.CodeNum = ++data.LastCode;
                    note.ModificationDate = entity.EntityModificationDate;
                }
                list.Add(entity);
                return entity;
            });
        }

        /// <summary>Applies the properties named in ModifiedProperties to the stored entity of the same version.</summary>
        public Task<T> UpdateEntity<T>(T entity, Guid projectId) where T : Entity
        {
            return Call($"PATCH {typeof(T).Name}/{entity.Id}", save: true, work: data =>
            {
                var stored = data.ListOf<T>(projectId).FirstOrDefault(x => x.Id == entity.Id && !x.Deleted)
                    ?? throw new ApiException("404", ApiUrl, $"{typeof(T).Name} {entity.Id} not found");
                if (stored.EntityVersion != entity.EntityVersion)
                {
                    throw new ApiException("409", ApiUrl, $"{typeof(T).Name} {entity.Id} has been changed since version {entity.EntityVersion}");
                }
                foreach (var name in entity.ModifiedProperties ?? new string[0])
                {
                    var property = typeof(T).GetProperty(name);
                    property?.SetValue(stored, property.GetValue(entity));
                }
                stored.EntityVersion++;
                stored.EntityModificationDate = data.Stamp();
                return stored;
            });
        }

        /// <summary>
        /// Runs one request on the service's data, logged through the given logger; a request other
        /// than the login needs a logged-in user. Returns a copy of the result, as sent over the wire.
        /// </summary>
        internal Task<TResult> Call<TResult>(string request, Func<ServiceData, TResult> work, bool save = false, bool anonymous = false)
        {
            return Task.Run(() =>
            {
                Logger.LogInformation("{0} {1}", request, ApiUrl);
                if (CurrentUser == null && !anonymous)
                {
                    throw new ApiException("401", ApiUrl, "Not logged in");
                }
                var data = ServiceData.Load(ApiUrl);
                var result = work(data);
                if (save)
                {
                    data.Save(ApiUrl);
                }
                return JsonConvert.DeserializeObject<TResult>(JsonConvert.SerializeObject(result));
            });
        }
    }
}

namespace Evnovo.Api.Http.Services
{
    public class SyncResult<T>
    {
        public List<T> Data { get; set; }
        public string ContinuationToken { get; set; }
    }

    /// <summary>
    /// Hands over, in batches and oldest first, the entities changed after a continuation token;
    /// a batch's token is the change time of its last entity.
    /// </summary>
    public class SyncService
    {
        public delegate void SyncBatchCallback<T>(SyncResult<T> result, ref bool cancel);

        private const int BatchSize = 50;
        private readonly ApiRequest Api;

        public SyncService(ApiRequest api)
        {
            Api = api;
        }

        public Task SyncAllProjects(string token, SyncBatchCallback<Project> callback) => Sync(token, callback, x => x.Projects);
        public Task SyncAllUsers(string token, SyncBatchCallback<User> callback) => Sync(token, callback, x => x.Users);
        public Task SyncAllFormTemplates(string token, SyncBatchCallback<FormTemplate> callback) => Sync(token, callback, x => x.FormTemplates);
        public Task SyncAllProjectStatus(Guid projectId, string token, SyncBatchCallback<NoteProjectStatus> callback) => Sync(token, callback, x => x.Of(projectId).ProjectStatuses);
        public Task SyncAllMeetings(Guid projectId, string token, SyncBatchCallback<Meeting> callback) => Sync(token, callback, x => x.Of(projectId).Meetings);
        public Task SyncAllIssueTypes(Guid projectId, string token, SyncBatchCallback<IssueType> callback) => Sync(token, callback, x => x.Of(projectId).IssueTypes);
        public Task SyncAllChapters(Guid projectId, string token, SyncBatchCallback<Chapter> callback) => Sync(token, callback, x => x.Of(projectId).Chapters);
        public Task SyncAllFolderDocuments(Guid projectId, string token, SyncBatchCallback<Document> callback) => Sync(token, callback, x => x.Of(projectId).Documents);
        public Task SyncAllFolders(Guid projectId, string token, SyncBatchCallback<Folder> callback) => Sync(token, callback, x => x.Of(projectId).Folders);
        public Task SyncAllSubCells(Guid projectId, string token, SyncBatchCallback<SubCell> callback) => Sync(token, callback, x => x.Of(projectId).SubCells);
        public Task SyncAllParentCells(Guid projectId, string token, SyncBatchCallback<ParentCell> callback) => Sync(token, callback, x => x.Of(projectId).ParentCells);
        public Task SyncAllContactDetails(Guid projectId, string token, SyncBatchCallback<ContactDetails> callback) => Sync(token, callback, x => x.Of(projectId).ContactDetails);
        public Task SyncAllNotes(Guid projectId, string token, SyncBatchCallback<Note> callback) => Sync(token, callback, x => x.Of(projectId).Notes);
        public Task SyncAllForms(Guid projectId, string token, SyncBatchCallback<Form> callback) => Sync(token, callback, x => x.Of(projectId).Forms);
        public Task SyncAllAttachmentDocuments(Guid projectId, string token, SyncBatchCallback<Document> callback) => Sync(token, callback, x => x.Of(projectId).AttachedDocuments);

        private async Task Sync<T>(string token, SyncBatchCallback<T> callback, Func<ServiceData, List<T>> entities) where T : Entity
        {
            var since = DateTime.Parse(token, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            var changed = await Api.Call($"GET sync/{typeof(T).Name}?token={token}",
                data => entities(data).Where(x => x.EntityModificationDate > since).OrderBy(x => x.EntityModificationDate).ToList());
            bool cancel = false;
            for (int i = 0; i < changed.Count && !cancel; i += BatchSize)
            {
                var batch = changed.Skip(i).Take(BatchSize).ToList();
                var last = batch.Last().EntityModificationDate.ToUniversalTime();
                callback(new SyncResult<T> { Data = batch, ContinuationToken = last.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) }, ref cancel);
            }
        }
    }
}

// Stand-in for the Evnovo service's storage: one JSON file for each API URL, in the folder that
// EVNOVO_STANDIN_DIR names, else <ApplicationData>/DrateVex/standin. A missing file starts as a
// copy of sample-data.json. See README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Evnovo.Api.Http.Utils;
using Evnovo.Api.Model.Actors;
using Evnovo.Api.Model.Annotations;
using Evnovo.Api.Model.Documents;
using Evnovo.Api.Model.List;
using Evnovo.Api.Model.Projects;
using Evnovo.Api.Model.Projects.Config;
using Newtonsoft.Json;

namespace Evnovo.Api.Http
{
    public class ServiceData
    {
        public class Account
        {
            public string Email { get; set; }
            public string Password { get; set; }
            public Guid UserId { get; set; }
        }

        /// <summary>What the service keeps for one project.</summary>
        public class ProjectContent
        {
            public List<NoteProjectStatus> ProjectStatuses { get; set; } = new List<NoteProjectStatus>();
            public List<Meeting> Meetings { get; set; } = new List<Meeting>();
            public List<Chapter> Chapters { get; set; } = new List<Chapter>();
            public List<IssueType> IssueTypes { get; set; } = new List<IssueType>();
            public List<ParentCell> ParentCells { get; set; } = new List<ParentCell>();
            public List<SubCell> SubCells { get; set; } = new List<SubCell>();
            public List<ContactDetails> ContactDetails { get; set; } = new List<ContactDetails>();
            public List<Folder> Folders { get; set; } = new List<Folder>();
            public List<Document> Documents { get; set; } = new List<Document>();
            public List<Document> AttachedDocuments { get; set; } = new List<Document>();
            public List<Note> Notes { get; set; } = new List<Note>();
            public List<Form> Forms { get; set; } = new List<Form>();
        }

        public List<Account> Accounts { get; set; } = new List<Account>();
        public List<User> Users { get; set; } = new List<User>();
        public List<Project> Projects { get; set; } = new List<Project>();
        public List<FormTemplate> FormTemplates { get; set; } = new List<FormTemplate>();
        public Dictionary<Guid, ProjectContent> ProjectContents { get; set; } = new Dictionary<Guid, ProjectContent>();
        public int LastCode { get; set; }
        public DateTime LastChange { get; set; }

        public ProjectContent Of(Guid projectId)
        {
            return ProjectContents.TryGetValue(projectId, out var content) ? content : throw new ApiException("404", projectId.ToString(), "Unknown project " + projectId);
        }

        /// <summary>The project's list of points or of forms.</summary>
        public List<T> ListOf<T>(Guid projectId)
        {
            return (List<T>)typeof(ProjectContent).GetProperties().First(x => x.PropertyType == typeof(List<T>)).GetValue(Of(projectId));
        }

        /// <summary>A change time in milliseconds, later than every earlier one.</summary>
        public DateTime Stamp()
        {
            var now = new DateTime(DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond * TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
            LastChange = now > LastChange ? now : LastChange.AddMilliseconds(1);
            return LastChange;
        }

        public static string FilePath(string apiUrl)
        {
            var folder = Environment.GetEnvironmentVariable("EVNOVO_STANDIN_DIR");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DrateVex", "standin");
            }
            return Path.Combine(folder, Regex.Replace(apiUrl, "[^A-Za-z0-9]+", "_") + ".json");
        }

        public static ServiceData Load(string apiUrl)
        {
            var path = FilePath(apiUrl);
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var sample = typeof(ServiceData).Assembly.GetManifestResourceStream("sample-data.json"))
                using (var file = File.Create(path))
                {
                    sample.CopyTo(file);
                }
            }
            return JsonConvert.DeserializeObject<ServiceData>(File.ReadAllText(path));
        }

        public void Save(string apiUrl)
        {
            File.WriteAllText(FilePath(apiUrl), JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}

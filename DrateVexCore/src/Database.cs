/*
 * Opens a LiteDB file and exposes one typed collection per entity kind, each under a fixed
 * collection name. The constructor binds the collections first. It then registers DbRef mappings
 * on the process-wide BsonMapper.Global, so that linked objects such as a project, meeting or
 * folder are stored as references into the named collections instead of being embedded. Last, it
 * ensures the lookup indexes. Because the mappings are global, they affect every LiteDatabase
 * using the global mapper, and each new Database registers them again.
 */
using Evnovo.Api.Model.Actors;
using Evnovo.Api.Model.Annotations;
using Evnovo.Api.Model.Documents;
using Evnovo.Api.Model.List;
using Evnovo.Api.Model.Projects;
using Evnovo.Api.Model.Projects.Config;
using DrateVex.Core.InternalDatabase.Sync;
using LiteDB;
using System;
using System.Linq.Expressions;

namespace DrateVex.Core
{
    public class Database : LiteDatabase
    {
        public ILiteCollection<SyncStatus> SyncStatus;
        public ILiteCollection<Project> Projects;
        public ILiteCollection<Meeting> Meetings;
        public ILiteCollection<Note> Notes;
        public ILiteCollection<Form> Forms;
        public ILiteCollection<Document> Documents;
        public ILiteCollection<Folder> Folders;

        public ILiteCollection<Chapter> Chapters;
        public ILiteCollection<SubCell> SubCells;
        public ILiteCollection<ParentCell> ParentCells;
        public ILiteCollection<ContactDetails> ContactDetails;
        public ILiteCollection<IssueType> IssueTypes;
        public ILiteCollection<NoteProjectStatus> ProjectStatuses;
        public ILiteCollection<FormTemplate> FormTemplates;
        /// <summary>
        /// Uses the same Document type as Documents but lives in its own collection. Mappings are
        /// set per type, so the Document-to-folder reference below applies to both.
        /// </summary>
        public ILiteCollection<Document> AttachedDocuments;
        public ILiteCollection<User> Users;
        


        public static string BuildDefaultPath(string userAlias)
        {
            // Joins the parts with literal backslashes, giving a Windows-style path. For example,
            // alias "ab" yields the ApplicationData folder followed by \DrateVex\ab.db.
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\DrateVex\" + userAlias + ".db";
        }

        /// <summary>
        /// Shared connection mode opens the file for each operation rather than holding it, so
        /// several Database instances can work on the same file.
        /// </summary>
        public Database(string path) : base("Filename=" + path + ";Connection=shared")
        {
            SyncStatus = GetCollection<SyncStatus>("syncstatus");
            Projects = GetCollection<Project>("projects");
            Users = GetCollection<User>("users");
            Meetings = GetCollection<Meeting>("meetings");
            Notes = GetCollection<Note>("notes");
            Forms = GetCollection<Form>("forms");
            // The property name and the collection name differ. Any DbRef pointing at these
            // records must use "folderdocuments".
            Documents = GetCollection<Document>("folderdocuments");
            Folders = GetCollection<Folder>("folders");
            IssueTypes = GetCollection<IssueType>("issuetypes");
            // Stored as "parentchapters", the name the IssueType mapping below refers to.
            Chapters = GetCollection<Chapter>("parentchapters");
            SubCells = GetCollection<SubCell>("subcells");
            ParentCells = GetCollection<ParentCell>("parentcells");
            ContactDetails = GetCollection<ContactDetails>("contactdetails");
            ProjectStatuses = GetCollection<NoteProjectStatus>("projectstatuses");
            FormTemplates = GetCollection<FormTemplate>("formtemplates");
            AttachedDocuments = GetCollection<Document>("attacheddocuments");

            // A DbRef stores only the referenced Id and collection name. Reading it back gives an
            // object holding just its Id unless the query includes that reference.
            BsonMapper.Global.Entity<ContactDetails>().DbRef(x => x.Project, "projects");

            BsonMapper.Global.Entity<NoteProjectStatus>().DbRef(x => x.Project, "projects");

            BsonMapper.Global.Entity<Meeting>().DbRef(x => x.Project, "projects");

            BsonMapper.Global.Entity<Folder>().DbRef(x => x.Project, "projects");

            BsonMapper.Global.Entity<Document>().DbRef(x => x.Folder, "folders");
            // The collection named here must match the one that holds the referenced records, the
            // project documents' "folderdocuments".
            BsonMapper.Global.Entity<NoteDocument>().DbRef(x => x.Document, "folderdocuments");

            BsonMapper.Global.Entity<SubCell>().DbRef(x => x.ParentCell, "parentcells");

            BsonMapper.Global.Entity<IssueType>().DbRef(x => x.ParentChapter, "parentchapters");

            // Note carries five references, each mapped to the collection that holds that record
            // kind.
            BsonMapper.Global.Entity<Note>()
                .DbRef(x => x.Project, "projects")
                .DbRef(x => x.Meeting, "meetings")
                .DbRef(x => x.Cell, "subcells")
                .DbRef(x => x.IssueType, "issuetypes")
                .DbRef(x => x.Status, "projectstatuses")
                ;

            BsonMapper.Global.Entity<Form>()
                .DbRef(x => x.Project, "projects")
                .DbRef(x => x.Meeting, "meetings")
                .DbRef(x => x.IssueType, "issuetypes")
                ;

            // These indexes back lookups by project or by meeting. EnsureIndex creates the index
            // only when it does not already exist. They follow the mappings, so that a reference's
            // Id is indexed as the same path in every Database.
            ProjectStatuses.EnsureIndex(x => x.Project.Id);
            // ContactDetails and ParentCells are indexed on a ProjectId property rather than on
            // the Project reference's Id path.
            ContactDetails.EnsureIndex(x => x.ProjectId);
            ParentCells.EnsureIndex(x => x.ProjectId);
            Folders.EnsureIndex(x => x.Project.Id);
            Meetings.EnsureIndex(x => x.Project.Id);
            // Notes and Forms are indexed by meeting only, although both also reference a project.
            Notes.EnsureIndex(x => x.Meeting.Id);
            Forms.EnsureIndex(x => x.Meeting.Id);
        }
    }
}

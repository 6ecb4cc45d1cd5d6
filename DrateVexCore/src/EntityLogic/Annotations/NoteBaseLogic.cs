/*
 * Converts point and form entities (Note and Form, both NoteBase) to and from 24-cell spreadsheet
 * rows, and resolves the names in a row back to local LiteDB records. ToExcelRow turns related
 * lists into newline-separated text. FromExcelRow parses a row and, when the row carries an id,
 * first loads the stored entity and fills its references through LocalPathToLoad. It then resolves
 * project, meeting, category, people, documents and rooms by name and builds a fresh entity that
 * points to related records by id only. ApiInstance supplies the current user as author, and
 * AutoLinkCategory lets the category decide who is in charge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evnovo.Api.Http;
using Evnovo.Api.Model;
using Evnovo.Api.Model.Actors;
using Evnovo.Api.Model.Annotations;
using Evnovo.Api.Model.Documents;
using Evnovo.Api.Model.List;
using Evnovo.Api.Model.Projects;
using Evnovo.Api.Model.Projects.Config;
using DrateVex.Core.Helper;
using LiteDB;
using Microsoft.Win32;
using Enum = System.Enum;
using Exception = System.Exception;

namespace DrateVex.Core.EntityLogic.Annotations
{
    /// <summary>
    /// Row mapping for note-base entities; the Col constants index into the arrays returned by
    /// ToExcelRow, ColumnHeaders and ColumnNames, so all three must keep the same order.
    /// </summary>
    public class NoteBaseLogic : EntityLogicInterface<NoteBase>
    {
        /// <summary>
        /// Supplies CurrentUser, the author recorded for new entities and for comments added from a
        /// row.
        /// </summary>
        private ApiRequest ApiInstance;
        /// <summary>
        /// When true, the in-charge list is replaced by contacts linked to the row's category
        /// whenever any exist, and a category change also reports NoteInCharge as modified.
        /// </summary>
        protected bool AutoLinkCategory;

        /// <summary>
        /// Length of every row built here and of both header arrays, each of which has 24 entries.
        /// </summary>
        protected const int NumCol = 24;
        /// <summary>
        /// Indices start at 2 because the first two positions hold the Id and Version columns, as
        /// ColumnHeaders shows.
        /// </summary>
        public const int ColCode = 2;
        public const int ColType = 3;
        public const int ColProject = 4;
        public const int ColMeeting = 5;
        public const int ColTemplateType = 6;
        public const int ColTemplate = 7;
        public const int ColCategory = 8;
        public const int ColSubCategory = 9;
        public const int ColSubject = 10;
        public const int ColStatus = 11;
        public const int ColArchived = 12;
        public const int ColImportant = 13;
        public const int ColParentCell = 14;
        public const int ColSubCell = 15;
        public const int ColLocation = 16;
        public const int ColDueDate = 17;
        public const int ColFrom = 18;
        public const int ColInCharge = 19;
        public const int ColDocs = 20;
        public const int ColComments = 21;
        public const int ColDate = 22;
        public const int ColModificationDate = 23;

        /// <summary>
        /// One Tag per line, skipping deleted entries; UnflattenUserInCharge splits on the same
        /// newline and matches existing entries by Tag.
        /// </summary>
        private string FlattenUserInCharge(List<NoteInCharge> incharge)
        {
            return string.Join("\n", incharge.FindAll(x => x.Deleted == false).Select(x => x.Tag));
        }

        /// <summary>
        /// Each line reads "folder &gt; document", for example "Plans &gt; A1.pdf";
        /// "[inaccessible]" replaces a folder that is not loaded, and UnflattenNoteDocuments treats
        /// that marker as matching a null folder.
        /// </summary>
        private string FlattenLinkedDocuments(List<NoteDocument> linkedDocuments)
        {
            return string.Join("\n", linkedDocuments.FindAll(x => x.Deleted == false).Select(x => (x.Document.Folder?.Name ?? "[inaccessible]") + " > " + x.Document.Name));
        }

        /// <summary>
        /// Each non-deleted comment becomes "date - author - text " with a trailing space; the date
        /// uses the current culture's short format. A null list gives "". UnflattenComments
        /// compares a cell against this exact text to decide whether anything was typed.
        /// </summary>
        private string FlattenComments(List<NoteComment> comments)
        {
            return comments != null ? string.Join("\n", comments.FindAll(x => x.Deleted == false).Select(x => (x.EntityCreationDate).ToUniversalTime().ToShortDateString() + " - " + x.From?.DisplayName + " - " + x.Comment + " ")) : "";
        }

        /// <summary>
        /// Returns the existing list itself, so any comment appended here also appears in the list
        /// of the loaded entity. When there is no list, it starts one with an IsFirst entry by the
        /// current user. A non-empty cell that differs from the flattened existing comments is
        /// appended whole as one new comment. For example, an unchanged "01/02/2020 - Ann - ok "
        /// adds nothing, while appending " more" to it adds a comment holding the entire cell text.
        /// </summary>
        private List<NoteComment> UnflattenComments(string commentsString, List<NoteComment> existingComments, Guid noteBaseId, string subject)
        {
            List<NoteComment> comments = existingComments;
            if (comments == null)
            {
                comments = new List<NoteComment>();
                comments.Add(new NoteComment
                {
                    EntityCreationDate = DateTime.Now,
                    Id = Guid.NewGuid(),
                    NoteBaseId = noteBaseId,
                    IsFirst = true,
                    Code = "",
                    From = ApiInstance.CurrentUser
                });
            }

            if (!string.IsNullOrEmpty(commentsString))
            {
                // existingComments may be null here, in which case the comparison is against "".
                string oldComments = FlattenComments(existingComments);
                if (commentsString != oldComments)
                {
                    comments.Add(new NoteComment
                    {
                        Code = "",
                        Comment = commentsString,
                        EntityCreationDate = DateTime.Now,
                        Id = Guid.NewGuid(),
                        NoteBaseId = noteBaseId,
                        From = ApiInstance.CurrentUser
                    });
                }
            }

            return comments;
        }

        /// <summary>
        /// Builds a new list on each call, so an empty cell removes every link. Each line is split
        /// on " &gt; " into folder and document name. A non-deleted existing link with the same
        /// names is reused as is. Otherwise a new link is created with id-only Document and Folder
        /// stubs. A line without the separator has no second part, so indexing parts[1] throws.
        /// </summary>
        private List<NoteDocument> UnflattenNoteDocuments(string docsString, List<NoteDocument> existingNoteDocs, ILiteCollection<Document> documents, ILiteCollection<Folder> folders, Project project)
        {
            List<NoteDocument> noteDocuments = new List<NoteDocument>();
            if (docsString != "")
            {
                string[] docs = docsString.Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (string doc in docs)
                {
                    string[] parts = doc.Split(new string[] { " > " }, StringSplitOptions.RemoveEmptyEntries);
                    string folderName = parts[0];
                    string documentName = parts[1];

                    // A link whose folder was not loaded matches only when the line uses the
                    // "[inaccessible]" marker.
                    NoteDocument existing = existingNoteDocs?.Find(x => x.Deleted == false && x.Document.Name == documentName && (x.Document.Folder == null && folderName == "[inaccessible]" || x.Document.Folder?.Name == folderName));
                    if (existing != null)
                    {
                        noteDocuments.Add(existing);
                    }
                    else
                    {
                        // Several folders in the project may share a name; the document may sit in
                        // any of them.
                        var folderIds = folders.Find(x => x.Project.Id == project.Id && x.Name == folderName).Select(x => x.Id);
                        Document documentObj = Util.ExistOrThrow(documents.Include(x => x.Folder)
                            .Find(x => x.Name == documentName && folderIds.Contains(x.FolderId)), "linked document", doc);

                        noteDocuments.Add(new NoteDocument()
                        {
                            Id = Guid.NewGuid(),
                            Document = new Document()
                            {
                                Id = documentObj.Id,
                                Folder = new Folder
                                {
                                    Id = documentObj.FolderId
                                }
                            }
                        });
                    }
                }
            }

            return noteDocuments;
        }

        /// <summary>
        /// Each line is a contact display name. An existing non-deleted entry with the same Tag is
        /// kept, and any other name is looked up among the project's contacts. An empty cell yields
        /// an empty list unless auto-linking finds contacts.
        /// </summary>
        private List<NoteInCharge> UnflattenUserInCharge(string inChargeString, List<NoteInCharge> existingInCharge, bool autoLinkCategory, ILiteCollection<ContactDetails> contactDetails, Project project, IssueType issueType)
        {
            List<NoteInCharge> inCharges = new List<NoteInCharge>();
            if (inChargeString != "")
            {
                string[] inCharge = inChargeString.Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (string tag in inCharge)
                {
                    NoteInCharge existing = existingInCharge?.Find(x => x.Deleted == false && x.Tag == tag);
                    if (existing != null)
                    {
                        inCharges.Add(existing);
                    }
                    else
                    {
                        ContactDetails userCD = Util.ExistOrThrow(contactDetails.Find(x => x.ProjectId == project.Id && x.DisplayName == tag), "user in charge", tag);
                        inCharges.Add(new NoteInCharge
                        {
                            Id = Guid.NewGuid(),
                            UserId = userCD.User.Id,
                            EntityCreationDate = DateTime.Now,
                            Tag = tag,
                        });
                    }
                }
            }

            // Auto-linking gathers every project contact with a non-deleted link to the row's
            // issue type and, when at least one is found, replaces the typed list entirely,
            // creating fresh entries even for people already in charge.
            if (autoLinkCategory)
            {
                List<NoteInCharge> inCharges2 = new List<NoteInCharge>();
                var contacts = contactDetails.Find(x => x.ProjectId == project.Id);
                foreach (ContactDetails details in contacts)
                {
                    LinkedIssueType linked = details?.LinkedIssueTypes?.ToList()?.Find(x => x.Deleted == false && x.IssueTypeId == issueType?.Id);
                    if (linked != null)
                    {
                        inCharges2.Add(new NoteInCharge
                        {
                            Id = Guid.NewGuid(),
                            UserId = details.User.Id,
                            EntityCreationDate = DateTime.Now,
                            Tag = details.DisplayName,
                        });
                    }
                }

                if (inCharges2.Count > 0)
                {
                    inCharges = inCharges2;
                }
            }

            return inCharges;
        }


        /// <summary>
        /// Category and subcategory together pick one issue type. A null category gives null and
        /// ignores the subcategory. A category without a subcategory is a FormatException. For
        /// example, "Walls" / "Cracks" finds the chapter "Walls" in the project, then the issue
        /// type "Cracks" under that chapter.
        /// </summary>
        private IssueType UnflattenIssueType(string categoryName, string subCategoryName, ILiteCollection<Chapter> chapters, ILiteCollection<IssueType> issueTypes, Project project)
        {
            IssueType issueType = null;
            if (categoryName != null)
            {
                if (subCategoryName == null)
                {
                    throw new FormatException("Subcategory cannot be empty if category isn't");
                }
                Chapter parentChapter = Util.ExistOrThrow(chapters.Find(x => x.Description == categoryName && x.ProjectId == project.Id), "parent category", categoryName);
                issueType = Util.ExistOrThrow(issueTypes.Include(x => x.ParentChapter).Find(x => x.Description == subCategoryName && x.ParentChapter.Id == parentChapter.Id), "category", categoryName + " / " + subCategoryName);
            }
            return issueType;
        }

        /// <summary>
        /// Mirrors UnflattenIssueType for rooms: a level-1 name requires a level-2 name, and a
        /// level-2 name without level 1 is ignored and yields null.
        /// </summary>
        private SubCell UnflattenCell(string cellName, string parentCellName, ILiteCollection<ParentCell> parentCells, ILiteCollection<SubCell> subCells, Project project)
        {
            SubCell cell = null;
            if (parentCellName != null)
            {
                if (cellName == null)
                {
                    throw new FormatException("Room (lvl 2) cannot be empty if (lvl 1) isn't");
                }
                ParentCell parentCell = Util.ExistOrThrow(parentCells.Find(x => x.ProjectId == project.Id && x.Description == parentCellName), "room (lvl 1)", parentCellName);
                cell = Util.ExistOrThrow(subCells.Include(x => x.ParentCell).Find(x => x.Description == cellName && x.ParentCell.Id == parentCell.Id), "room", cellName);
            }
            return cell;
        }

        public NoteBaseLogic(ApiRequest apiInstance, bool autoLinkCategory)
        {
            this.ApiInstance = apiInstance;
            this.AutoLinkCategory = autoLinkCategory;
        }

        public override int ColumnCount()
        {
            return NumCol;
        }

        public override string[] ColumnHeaders()
        {
            return new string[] { "Id", "Version", "Code", "Type", "Project", "List", "Template type", "Form template", "Category", "Subcategory", "Subject", "Status", "Archived ? ", "Important? ", "Room (lvl1)", "Room (lvl2)", "Location", "Due date", "From", "In charge", "Documents", "Comments", "Creation date", "Last modification date"};
        }

        /// <summary>
        /// Maps each column to the entity property it edits; null marks columns with no editable
        /// property. Both category columns map to IssueType and both room columns map to Cell.
        /// </summary>
        public override string[] ColumnNames()
        {
            return new string[] { null, null, null, null, "Project", "Meeting", null, "Template", "IssueType", "IssueType", "Subject", "Status", "IsArchived", "IsUrgent", "Cell", "Cell", "ProblemLocation", "DueDate", null, "NoteInCharge", "NoteDocuments", "Comments", null, null };
        }

        /// <summary>
        /// A category change can change who is in charge through auto-linking, so NoteInCharge is
        /// reported as modified along with IssueType.
        /// </summary>
        public override List<string> ModifiedProperties(object[] a, object[] b)
        {
            List<string> modifiedProperties = base.ModifiedProperties(a, b);
            if (modifiedProperties.Contains("IssueType") && AutoLinkCategory)
            {
                modifiedProperties.Add("NoteInCharge");
            }
            return modifiedProperties;
        }

        /// <summary>
        /// Dates are written as UTC OLE Automation doubles. The Type column reads "Point" for a
        /// Note and "Form" for anything else. Status, rooms and location are filled only for notes,
        /// and the template columns only for forms, so the remaining cells stay null.
        /// </summary>
        public override object[] ToExcelRow(Database db, NoteBase entity)
        {
            object[] row = new object[NumCol];

            row[ColCode] = entity.CodeNum;

            row[ColId] = entity.Id.ToString();
            row[ColVersion] = entity.EntityVersion;
            row[ColType] = entity is Note ? "Point" : "Form";
            row[ColProject] = entity.Project.Name;
            row[ColMeeting] = entity.Meeting.Title;
            // Notes keep a null template; the form branch below overwrites this cell.
            row[ColTemplate] = null;
            row[ColCategory] = entity.IssueType?.ParentChapter?.Description;
            row[ColSubCategory] = entity.IssueType?.Description;
            row[ColSubject] = entity.Subject;
            row[ColArchived] = entity.IsArchived;
            row[ColImportant] = entity.IsUrgent;
            row[ColDueDate] = entity.DueDate?.ToUniversalTime().ToOADate();
            row[ColFrom] = entity.From?.DisplayName;
            row[ColInCharge] = FlattenUserInCharge(entity.NoteInCharge);
            row[ColDocs] = FlattenLinkedDocuments(entity.NoteDocuments);
            row[ColComments] = FlattenComments(entity.Comments);
            row[ColDate] = entity.Date.ToUniversalTime().ToOADate();
            row[ColModificationDate] = entity.ModificationDate.ToUniversalTime().ToOADate();

            if (entity is Note)
            {
                Note note = entity as Note;
                row[ColStatus] = note.Status.Name;
                row[ColParentCell] = note.Cell?.ParentCell?.Description;
                row[ColSubCell] = note.Cell?.Description;
                row[ColLocation] = note.ProblemLocation.ToString();
            }
            else if (entity is Form)
            {
                Form ins = entity as Form;
                // The template is read from the database by TemplateId; a template that is not
                // found leaves both template cells null.
                FormTemplate template = db.FormTemplates.FindById(ins.TemplateId);
                row[ColTemplateType] = template?.Type.ToString();
                row[ColTemplate] = template?.Subject;
            }

            return row;
        }

        /// <summary>
        /// A blank or unparseable Id means a new entity with a new Guid. Otherwise the Type cell
        /// selects the collection to search, and a lookup that throws or finds nothing becomes the
        /// same "does not exist" exception. LocalPathToLoad must run before the name comparisons
        /// below, since they read Project.Name, Document.Folder.Name and similar fields of the
        /// loaded entity.
        /// </summary>
        public override NoteBase FromExcelRow(Database db, dynamic[] data)
        {
            Guid id = Guid.Empty;
            // If parsing fails, id stays Guid.Empty and the row is treated as a new entity.
            Guid.TryParse(data[ColId], out id);

            NoteBase existing = null;
            if (id == Guid.Empty)
            {
                id = Guid.NewGuid();
            }
            else
            {
                if (data[ColType] == "Point")
                {
                    try
                    {
                        existing = db.Notes.FindById(id);
                    }
                    catch (Exception)
                    {
                        throw new Exception($"The note with ID {id} does not exist in EVNOVO; maybe, it has been deleted.");
                    }
                }
                else if (data[ColType] == "Form")
                {
                    try
                    {
                        existing = db.Forms.FindById(id);
                    }
                    catch (Exception)
                    {
                        throw new Exception($"The note with ID {id} does not exist in EVNOVO; maybe, it has been deleted.");
                    }
                }
                else
                {
                    throw new FormatException("Unknown entity type (form/point)");
                }

                if (existing == null)
                {
                    throw new Exception($"The note with ID {id} does not exist in EVNOVO; maybe, it has been deleted.");
                }

                LocalPathToLoad(db, existing);
            }

            // Spreadsheet numbers arrive as doubles, so a cell of 3.0 becomes version 3, and an
            // empty cell becomes 0.
            int version = (int)(data[ColVersion]??0.0);

            // Repeats the type check because the one above runs only for rows with an id.
            string entityType = data[ColType];
            if (entityType != "Point" && entityType != "Form")
            {
                throw new Exception("Type should be 'Point' or 'Form'");
            }

            // Required text fields become "" when blank, while category and room names stay null
            // so the Unflatten helpers can tell an empty cell from a filled one.
            string projectName = (data[ColProject] ?? "").ToString().Trim();
            string meetingTitle = (data[ColMeeting] ?? "").ToString().Trim();
            string subject = (data[ColSubject] ?? "").ToString().Trim();
            string categoryName = data[ColCategory]?.ToString().Trim();
            string subCategoryName = data[ColSubCategory]?.ToString().Trim();
            string parentCellName = data[ColParentCell]?.ToString().Trim();
            string cellName = data[ColSubCell]?.ToString().Trim();
            string statusName = (data[ColStatus] ?? "").ToString().Trim();
            DateTime? dueDate = Excel.ConvertDate(data[ColDueDate]);
            string inChargeString = (data[ColInCharge] ?? "").ToString().Trim();
            string docsString = (data[ColDocs] ?? "").ToString().Trim();
            // A missing creation date falls back to the current local time.
            DateTime date = Excel.ConvertDate(data[ColDate]) ?? DateTime.Now;

            // Comments can only be added to an entity that already exists; a new row must leave
            // the Comments cell empty.
            if (existing == null && !string.IsNullOrEmpty(data[ColComments] ?? ""))
            {
                throw new Exception("Cannot add comments while creating entity");
            }

            Project project = Util.ExistOrThrow(db.Projects.Find(x => x.Name == projectName), "project", projectName);

            // The project is compared by name against the loaded project, which LocalPathToLoad
            // has filled.
            if (existing != null && project.Name != existing.Project.Name)
            {
                throw new Exception("You cannot move from one project to another");
            }

            Meeting meeting = Util.ExistOrThrow(db.Meetings.Find(x => x.Project.Id == project.Id && x.Title == meetingTitle), "meeting", meetingTitle);
            // The issue type is resolved first because UnflattenUserInCharge uses it for
            // auto-linking.
            IssueType issueType = UnflattenIssueType(categoryName, subCategoryName, db.Chapters, db.IssueTypes, project);
            List<NoteInCharge> inCharges = UnflattenUserInCharge(inChargeString, existing?.NoteInCharge, AutoLinkCategory, db.ContactDetails, project, issueType);
            List<NoteDocument> noteDocuments = UnflattenNoteDocuments(docsString, existing?.NoteDocuments, db.Documents, db.Folders, project);

            NoteBase newEntity;
            if (data[ColType] == "Point")
            {
                // Points need a status whose name exists in the project; an empty status cell is
                // looked up as "".
                SubCell cell = UnflattenCell(cellName, parentCellName, db.ParentCells, db.SubCells, project);
                NoteProjectStatus status = Util.ExistOrThrow(db.ProjectStatuses.Find(x => x.Name == statusName && x.Project.Id == project.Id), "status", statusName);
                // Related records are attached as stubs carrying only their Id, not the loaded
                // objects.
                newEntity = new Note()
                {
                    Id = id,
                    EntityVersion = version,
                    Project = new Project()
                    {
                        Id = project.Id
                    },
                    Meeting = new Meeting()
                    {
                        Id = meeting.Id
                    },
                    IssueType = issueType == null?null:new IssueType
                    {
                        Id = issueType.Id
                    },
                    Subject = subject,
                    Status = new NoteProjectStatus()
                    {
                        Id = status.Id
                    },
                    Cell = cell == null?null:new SubCell
                    {
                        Id = cell.Id
                    },
                    DueDate = dueDate,
                    NoteInCharge = inCharges,
                    NoteDocuments = noteDocuments,
                    Date = date,

                    Comments = UnflattenComments(data[ColComments], existing?.Comments, id, subject),
                    IsArchived = data[ColArchived] == null ? false : data[ColArchived],
                    IsUrgent = data[ColImportant] == null ? false : data[ColImportant],
                    ModificationDate = DateTime.Now,
                    From = existing != null ? existing.From : ApiInstance.CurrentUser,
                    ProblemLocation = data[ColLocation] != null ? (NoteProblemLocation)Enum.Parse(typeof(NoteProblemLocation), data[ColLocation]) : default(NoteProblemLocation)
                };
            }
            else
            {
                // An existing form keeps its own template, type, language, items and sections, and
                // its template columns are ignored. A new form needs both template columns,
                // matched by subject, parsed FormType and not archived.
                Form existingForm = existing as Form;
                FormTemplate template = null;
                if (existingForm != null)
                {
                    template = db.FormTemplates.FindById(existingForm.TemplateId);
                }
                else if (data[ColTemplate] != null)
                {
                    if (data[ColTemplateType] == null)
                    {
                        throw new FormatException("Template type not defined");
                    }
                    string templateType = data[ColTemplateType];
                    string templateName = data[ColTemplate];

                    template = Util.ExistOrThrow(db.FormTemplates.Find(x =>
                        x.Subject == templateName &&
                        x.Type == (FormType)Enum.Parse(typeof(FormType), templateType) &&
                        x.IsArchived == false), "form template", templateName);
                }
                else
                {
                    throw new FormatException("Missing form template");
                }


                List<FormItem> items = new List<FormItem>();
                List<FormSection> sections = new List<FormSection>();

                // Items and sections of an existing form are copied into new lists; when it has no
                // sections, they stay null.
                if (existingForm != null)
                {
                    items.AddRange(existingForm.Items);
                    if (existingForm.Sections != null)
                    {
                        sections.AddRange(existingForm.Sections);
                    }
                    else
                    {
                        sections = null;
                    }
                }
                else
                {
                    // A temporary form carries the new id and section list so that each generated
                    // item can be tied to the sections built from the template rules.
                    Form formApp = new Form()
                    {
                        Id = id,
                        Sections = new List<FormSection>(),
                    };
                    
                    if (template.SectionRules != null)
                    {
                        foreach (var rule in template.SectionRules)
                        {
                            FormSection section = rule.ToSection(formApp.Id);
                            sections.Add(section);
                            formApp.Sections.Add(section);
                        }
                    }

                    // Each template question yields one form item, built after every section
                    // exists.
                    foreach (var question in template.Questions)
                    {
                        items.Add(question.ToFormItem(formApp.Id, formApp.Sections));
                    }
                }

                newEntity = new Form()
                {
                    Id = id,
                    EntityVersion = version,
                    Project = new Project()
                    {
                        Id = project.Id
                    },
                    Meeting = new Meeting()
                    {
                        Id = meeting.Id
                    },
                    IssueType = issueType == null ? null : new IssueType
                    {
                        Id = issueType.Id,
                    },
                    Subject = subject,
                    DueDate = dueDate,
                    NoteInCharge = inCharges,
                    NoteDocuments = noteDocuments,
                    Date = date,

                    TemplateId = existingForm != null ? existingForm.TemplateId : template.Id,
                    Type = existingForm != null ? existingForm.Type : template.Type,
                    Items = items,
                    Sections = sections,
                    Language = existingForm == null ? template.Language : existingForm?.Language,

                    Comments = UnflattenComments(data[ColComments], existingForm?.Comments, id, subject),
                    IsArchived = data[ColArchived] == null ? false : data[ColArchived],
                    IsUrgent = data[ColImportant] == null ? false : data[ColImportant],
                    ModificationDate = DateTime.Now,
                    From = existing != null ? existing.From : ApiInstance.CurrentUser
                };
            }

            return newEntity;
        }

        /// <summary>
        /// Replaces the id-only references of a loaded entity, in place, with full records from the
        /// database. These include the project, meeting, author and issue type with its chapter.
        /// They also cover the document and folder of each non-deleted link, the authors of
        /// non-deleted comments, and, for notes, the status and room with its parent. Deleted links
        /// and comments keep their stubs.
        /// </summary>
        public override void LocalPathToLoad(Database db, NoteBase entity)
        {
            entity.Project = db.Projects.FindById(entity.Project.Id);
            entity.Meeting = db.Meetings.FindById(entity.Meeting.Id);

            if (entity.From != null)
            {
                entity.From = db.Users.FindById(entity.From.Id);
            }

            if (entity.IssueType != null)
            {
                Guid id = entity.IssueType.Id;
                entity.IssueType = db.IssueTypes.FindById(id);
                if (entity.IssueType != null)
                {
                    entity.IssueType.ParentChapter = db.Chapters.FindById(entity.IssueType.ParentChapter.Id);
                }
            }

            if (entity.NoteDocuments != null)
            {
                foreach (NoteDocument noteDocument in entity.NoteDocuments)
                {
                    if (noteDocument.Deleted == false)
                    {
                        Guid id = noteDocument.Document.Id;
                        // A linked document is searched among regular documents first, then among
                        // attached documents, and its folder is then reloaded from its FolderId.
                        noteDocument.Document = db.Documents.Include(x => x.Folder).FindById(id);
                        if (noteDocument.Document == null)
                        {
                            noteDocument.Document = db.AttachedDocuments.Include(x => x.Folder).FindById(id);
                        }
                        noteDocument.Document.Folder = db.Folders.FindById(noteDocument.Document.FolderId);
                    }
                }
            }

            if (entity.Comments != null)
            {
                entity.Comments.FindAll(x => x.Deleted == false).ForEach(x =>
                {
                    if (x.From != null)
                    {
                        x.From = db.Users.FindById(x.From.Id);
                    }
                });
            }

            if (entity is Note)
            {
                Note note = entity as Note;
                note.Status = db.ProjectStatuses.FindById(note.Status.Id);
                if (note.Cell != null)
                {
                    note.Cell = db.SubCells.FindById(note.Cell.Id);
                    note.Cell.ParentCell = db.ParentCells.FindById(note.Cell.ParentCell.Id);
                }
            }
        }
    }
}

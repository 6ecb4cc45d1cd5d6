// Stand-in for the Evnovo client's model classes: only the members that DrateVex uses, as plain
// properties that LiteDB and Json.NET can store. See README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using Evnovo.Api.Model.Actors;
using Evnovo.Api.Model.Documents;
using Evnovo.Api.Model.List;
using Evnovo.Api.Model.Projects;
using Evnovo.Api.Model.Projects.Config;

namespace Evnovo.Api.Model
{
    public class Entity
    {
        public Guid Id { get; set; }
        public bool Deleted { get; set; }
        public int EntityVersion { get; set; }
        public DateTime EntityCreationDate { get; set; }
        /// <summary>Set by the service on each change; the sync hands entities over in this order.</summary>
        public DateTime EntityModificationDate { get; set; }
        /// <summary>Names of the properties that an update applies.</summary>
        public string[] ModifiedProperties { get; set; }
    }
}

namespace Evnovo.Api.Model.Actors
{
    public class User : Entity
    {
        public string Alias { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>A user's participation in a project.</summary>
    public class ContactDetails : Entity
    {
        public Guid ProjectId { get; set; }
        public Project Project { get; set; }
        public string DisplayName { get; set; }
        public User User { get; set; }
        public List<LinkedIssueType> LinkedIssueTypes { get; set; }
    }

    /// <summary>A category that a contact is in charge of.</summary>
    public class LinkedIssueType : Entity
    {
        public Guid IssueTypeId { get; set; }
    }
}

namespace Evnovo.Api.Model.Projects
{
    public class Project : Entity
    {
        public string Name { get; set; }
    }

    /// <summary>Room, level 1.</summary>
    public class ParentCell : Entity
    {
        public Guid ProjectId { get; set; }
        public string Description { get; set; }
    }

    /// <summary>Room, level 2.</summary>
    public class SubCell : Entity
    {
        public string Description { get; set; }
        public ParentCell ParentCell { get; set; }
    }
}

namespace Evnovo.Api.Model.Projects.Config
{
    public class NoteProjectStatus : Entity
    {
        public string Name { get; set; }
        public Project Project { get; set; }
    }

    /// <summary>Category, level 1.</summary>
    public class Chapter : Entity
    {
        public Guid ProjectId { get; set; }
        public string Description { get; set; }
    }

    /// <summary>Category, level 2.</summary>
    public class IssueType : Entity
    {
        public string Description { get; set; }
        public Chapter ParentChapter { get; set; }
    }
}

namespace Evnovo.Api.Model.List
{
    public class Meeting : Entity
    {
        public string Title { get; set; }
        public Project Project { get; set; }
    }
}

namespace Evnovo.Api.Model.Documents
{
    public class Folder : Entity
    {
        public string Name { get; set; }
        public Project Project { get; set; }
    }

    public class Document : Entity
    {
        public string Name { get; set; }
        public Guid FolderId { get; set; }
        public Folder Folder { get; set; }
    }
}

namespace Evnovo.Api.Model.Annotations
{
    public enum NoteProblemLocation
    {
        Empty,
        Inside,
        Outside
    }

    public enum FormType
    {
        Checklist,
        Audit
    }

    public class NoteBase : Entity
    {
        public int CodeNum { get; set; }
        public Project Project { get; set; }
        public Meeting Meeting { get; set; }
        public IssueType IssueType { get; set; }
        public string Subject { get; set; }
        public DateTime? DueDate { get; set; }
        public List<NoteInCharge> NoteInCharge { get; set; }
        public List<NoteDocument> NoteDocuments { get; set; }
        public List<NoteComment> Comments { get; set; }
        public DateTime Date { get; set; }
        public bool IsArchived { get; set; }
        public bool IsUrgent { get; set; }
        public DateTime ModificationDate { get; set; }
        public User From { get; set; }
    }

    /// <summary>A point.</summary>
    public class Note : NoteBase
    {
        public NoteProjectStatus Status { get; set; }
        public SubCell Cell { get; set; }
        public NoteProblemLocation ProblemLocation { get; set; }
    }

    public class Form : NoteBase
    {
        public Guid TemplateId { get; set; }
        public FormType Type { get; set; }
        public List<FormItem> Items { get; set; }
        public List<FormSection> Sections { get; set; }
        public string Language { get; set; }
    }

    public class NoteComment : Entity
    {
        public Guid NoteBaseId { get; set; }
        public bool IsFirst { get; set; }
        public string Code { get; set; }
        public string Comment { get; set; }
        public User From { get; set; }
    }

    public class NoteInCharge : Entity
    {
        public Guid UserId { get; set; }
        public string Tag { get; set; }
    }

    public class NoteDocument : Entity
    {
        public Document Document { get; set; }
    }

    public class FormTemplate : Entity
    {
        public FormType Type { get; set; }
        public string Subject { get; set; }
        public bool IsArchived { get; set; }
        public string Language { get; set; }
        public List<FormSectionRule> SectionRules { get; set; }
        public List<FormQuestion> Questions { get; set; }
    }

    public class FormSectionRule : Entity
    {
        public string Title { get; set; }

        public FormSection ToSection(Guid formId)
        {
            return new FormSection { Id = Guid.NewGuid(), FormId = formId, SectionRuleId = Id, Title = Title };
        }
    }

    public class FormSection : Entity
    {
        public Guid FormId { get; set; }
        public Guid SectionRuleId { get; set; }
        public string Title { get; set; }
    }

    public class FormQuestion : Entity
    {
        public string Template { get; set; }
        public Guid? SectionRuleId { get; set; }

        /// <summary>The item goes into the form's section made from this question's rule, if any.</summary>
        public FormItem ToFormItem(Guid formId, List<FormSection> sections)
        {
            return new FormItem
            {
                Id = Guid.NewGuid(),
                FormId = formId,
                QuestionId = Id,
                Question = Template,
                SectionId = sections?.FirstOrDefault(x => x.SectionRuleId == SectionRuleId)?.Id
            };
        }
    }

    public class FormItem : Entity
    {
        public Guid FormId { get; set; }
        public Guid QuestionId { get; set; }
        public string Question { get; set; }
        public Guid? SectionId { get; set; }
        public string Value { get; set; }
    }
}

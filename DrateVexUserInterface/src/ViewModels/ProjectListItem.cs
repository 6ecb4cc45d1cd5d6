/*
 * A project list row holding a name, a Guid identifier and a selection flag.
 */
using System;

namespace DrateVex.UserInterface.ViewModels
{
    public class ProjectListItem
    {
        public string Name { get; set; }
        public Guid Id { get; set; }
        public bool Selected { get; set; }
    }
}

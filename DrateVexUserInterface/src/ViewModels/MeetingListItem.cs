/*
 * A meeting list row: two display strings and a string identifier.
 */
namespace DrateVex.UserInterface.ViewModels
{
    public class MeetingListItem
    {
        public string ColA { get; set; }
        public string ColB { get; set; }
        public string Id { get; set; }
    }
}

/*
 * Write-only properties a view exposes to receive subjects and display settings.
 */
namespace DiscussionRoll.View
{
   public interface IView
    {
        System.Data.DataTable SetTopSubjects { set; }
        string SetLabelBody { set; }
        bool SetShowPicture { set; }
    }
}

/*
 * Exercises DiscussionPresenter directly, without HTTP, using the real user control as its view.
 * The constructor reloads the data file, so each test starts from the demo content as the data
 * file's current user. Roll turns the table from DataProcessing into rows. Tests change content
 * through the presenter and read the effect back with a new roll; some switch
 * SPStandIn.CurrentLogin to check what another user may do. OpenWebs is checked to confirm that
 * every subweb opened was also disposed.
 */
using System.Data;
using System.Linq;
using DiscussionRoll.DiscussionRollWP;
using DiscussionRoll.Presenter;
using Microsoft.SharePoint;
using Xunit;

namespace DiscussionRoll.Tests
{
    // The presenter with the real user control as its view, over the stand-in's demo content.
    public class PresenterTests
    {
        readonly DiscussionPresenter presenter;

        public PresenterTests()
        {
            // Reset also restores CurrentLogin, which some tests change; xUnit builds a new
            // instance of this class for each test.
            SPStandIn.Reset();
            presenter = new DiscussionPresenter(new DiscussionRollWPUserControl());
        }

        DataRow[] Roll(uint postNum, params string[] boards)
        {
            return presenter.DataProcessing(postNum, boards.ToList()).Rows.Cast<DataRow>().ToArray();
        }

        static DataRow Reply(DataRow[] rows, string id)
        {
            // Subject rows are skipped and ReplyID is compared as a string. When no reply matches,
            // the result is null.
            return rows.SingleOrDefault(r => !(bool)r["IsSubject"] && (string)r["ReplyID"] == id);
        }

        [Fact]
        public void RollTakesTheChosenBoardsNewestFirstAcrossYears()
        {
            // Takes the four newest posts, subjects and replies together, across the named boards.
            DataRow[] rows = Roll(4, "Team Discussion", "HR Board", "Announcements");

            Assert.Equal(new[] { "Thanks, the plan is final.", "Risks are in the shared folder.", "I will be there.", "Kick-off is on Monday<br />in room 4." },
                rows.Select(r => r["Body"]));
            DataRow reply = rows[0];
            // Columns hold strings: ItemChildCount is "3" and Modified is formatted as MM/dd/yyyy
            // HH:mm:ss.
            Assert.Equal(new object[] { "Quarterly planning", false, "Team Discussion", "3", "01/05/2026 08:15:00", "/Lists/TeamDiscussion" },
                new[] { reply["Title"], reply["IsSubject"], reply["ListDiscusName"], reply["ItemChildCount"], reply["Modified"], reply["FileDirRef"] });
            // FolderCTID holds the thread's flat-view URL, which is on localhost here because
            // there is no HTTP request.
            Assert.Equal("http://localhost/Lists/TeamDiscussion/Flat.aspx?RootFolder=Lists/TeamDiscussion/Quarterly planning&FolderCTID=0x012002", reply["FolderCTID"]);
            // A value of zero means every subweb opened for the roll was disposed again.
            Assert.Equal(0, SPStandIn.OpenWebs);
        }

        [Fact]
        public void AuthorsComeFromProfilesWithFallbacks()
        {
            DataRow[] rows = Roll(10, "Team Discussion");

            // A profile with a picture is used as it stands. A profile without a picture falls
            // back to the placeholder image. No profile gives "User Not Found" with a userdisp
            // link, and the system account gets a single space as its site URL.
            Assert.Equal(new[] { "Alice Martin", "/_layouts/images/alice.png", "http://my/personal/alice/" }, Author(Reply(rows, "5")));
            Assert.Equal(new[] { "Bob Lee", "/_layouts/images/o14_person_placeholder_96.png", "http://my/personal/bob/" }, Author(Reply(rows, "3")));
            Assert.Equal(new[] { "User Not Found", "/_layouts/images/o14_person_placeholder_96.png", "/_layouts/userdisp.aspx?ID=0" }, Author(Reply(rows, "4")));
            Assert.Equal(new[] { "System Account", "/_layouts/images/o14_person_placeholder_96.png", " " }, Author(rows.Single(r => (string)r["Title"] == "Welcome to the new intranet")));
        }

        static string[] Author(DataRow row)
        {
            return new[] { (string)row["Editor"], (string)row["PictureUrl"], (string)row["SiteUrl"] };
        }

        [Fact]
        public void BoardListIsDistinctAndOnlyFromViewableWebs()
        {
            // Each board title appears once, even though two webs each have a board titled Team
            // Discussion.
            Assert.Equal(new[] { "Team Discussion", "Help Desk" }, presenter.DiscussionList());
            Assert.Equal(0, SPStandIn.OpenWebs);
        }

        [Fact]
        public void ReplyShowsAtTheTopOfTheRoll()
        {
            // Adds a reply to topic 1 of the board under /projects, which is titled Team
            // Discussion and so appears in that roll.
            presenter.ReplyDiscussion("/projects/Lists/TeamDiscussion", 1, "Line one\r\n\r\nline two");

            DataRow top = Roll(1, "Team Discussion")[0];
            // A blank line becomes two <br /> tags. The reply takes its topic's title and the
            // current user as editor, and the topic's child count rises to 2.
            Assert.Equal(new object[] { "Line one<br /><br />line two", "Kick-off", "Alice Martin", "2" },
                new[] { top["Body"], top["Title"], top["Editor"], top["ItemChildCount"] });
        }

        [Fact]
        public void UpdateReplyChangesTheBodyOnlyForAnAllowedUser()
        {
            // As the default user, reply 3 is edited. As bob, reply 4 stays unchanged while Help
            // Desk reply 2 does change.
            presenter.UpdateReply("/Lists/TeamDiscussion", 2, 3, "Edited", "Bob Lee");
            SPStandIn.CurrentLogin = "contoso\\bob";
            presenter.UpdateReply("/Lists/TeamDiscussion", 2, 4, "Changed by Bob", "contoso\\bob");
            presenter.UpdateReply("/Lists/HelpDesk", 1, 2, "Fixed: the tray.", "Bob Lee");

            DataRow[] rows = Roll(10, "Team Discussion");
            Assert.Equal("Edited", Reply(rows, "3")["Body"]);
            Assert.Equal("Risks are in the shared folder.", Reply(rows, "4")["Body"]);
            Assert.Equal("Fixed: the tray.", Reply(Roll(10, "Help Desk"), "2")["Body"]);
        }

        [Fact]
        public void DeleteRemovesAReplyAloneOrASubjectWithItsThread()
        {
            // Deleting reply 4 of topic 2 leaves its sibling, reply 3.
            presenter.DeleteReplyDiscussion("/Lists/TeamDiscussion", 2, 4);
            DataRow[] rows = Roll(10, "Team Discussion");
            Assert.Null(Reply(rows, "4"));
            Assert.NotNull(Reply(rows, "3"));

            // Deleting subject 2 removes it together with its replies; remaining subjects are
            // compared by title and replies by body.
            presenter.DeleteSubjectDiscussion("/Lists/TeamDiscussion", 2);
            Assert.Equal(new[] { "I will be there.", "Kick-off", "Welcome to the new intranet" },
                Roll(10, "Team Discussion").Select(r => (bool)r["IsSubject"] ? r["Title"] : r["Body"]));
        }

        [Fact]
        public void RefusedDeleteRaisesNoPermission()
        {
            SPStandIn.CurrentLogin = "contoso\\bob";

            Assert.Equal(" You don't have permission!", Assert.Throws<SPException>(() => presenter.DeleteSubjectDiscussion("/Lists/HelpDesk", 1)).Message);
            Assert.Equal(" You don't have permission!", Assert.Throws<SPException>(() => presenter.DeleteReplyDiscussion("/Lists/TeamDiscussion", 2, 3)).Message);
            // All replies under folder 2 are still there, so neither refused delete removed
            // anything.
            Assert.Equal(3, Roll(10, "Team Discussion", "Help Desk").Count(r => (string)r["FolderID"] == "2" && !(bool)r["IsSubject"]));
        }
    }
}

/*
 * Renders the discussion roll as a view driven by DiscussionPresenter. Page_Load creates the
 * presenter, and OnPreRender reads the owning web part's settings and calls presenter.Init, which
 * pushes data back through the Set... properties. SetTopSubjects must bind the repeater before
 * SetLabelBody and SetShowPicture run, because both walk the bound repeater items. Client click
 * handlers are attached to each item as it binds, and repeater commands read hidden labels in the
 * clicked item to pass board, thread and reply identifiers to the presenter for reply, delete and
 * update.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Data.SqlClient;
using System.Web.UI.HtmlControls;
using Microsoft.Office.Server.UserProfiles;
using DiscussionRoll.Presenter;
using Microsoft.SharePoint.WebControls;


namespace DiscussionRoll.DiscussionRollWP
{
    public class DiscussionRollWPUserControl : UserControl, View.IView
    {
        /// <summary>
        /// Created in Page_Load, which runs before postback command handlers and before
        /// OnPreRender, so both can use it.
        /// </summary>
        private DiscussionPresenter presenter;
        /// <summary>
        /// Reassigned to each item's label inside SetLabelBody; the instance created here is
        /// replaced on first use.
        /// </summary>
        private Label lbBody = new Label();
        private string wordNum ;
        private HtmlImage img = new HtmlImage();
        private bool showPicture;
        private int folderID;
        private string fileDirRef;

        protected ScriptLink scriptLink1;
        protected ScriptLink scriptLink2;
        protected ScriptLink scriptLink5;
        protected UpdatePanel insertReply;
        protected Repeater repeater;

        //-- set the instance of webpart to use
        private DiscussionRollWP _disWP;
        public DiscussionRollWP DisWP
        {
            get { return this._disWP; }
            set { _disWP = value; }
        }


        protected void Page_Load(object sender, EventArgs e)
        {
            presenter = new DiscussionPresenter(this);
        }

        public string SetLabelBody
        {
            set
            {
                this.wordNum = value;
                string[] array;
                int maxCount;
                string strReturn;
                int i;
                
                // This walks the items that are already bound, so it only has an effect after
                // SetTopSubjects has bound data.
                foreach (RepeaterItem item in this.repeater.Items)
                {
                lbBody = (Label)item.FindControl("lblBody");
                array = lbBody.Text.Trim().Split(' ');
                // Because the parse happens inside the loop, a non-numeric word count throws only
                // when at least one item exists.
                maxCount = int.Parse(this.wordNum);
                strReturn = "";
                // Example with wordNum "3": "one two three four five" splits into 5 parts, which
                // exceeds 3, so it becomes "one two three ...". A body of 3 or fewer parts is left
                // as it is.
                if (array.Length > maxCount)
                {
                    for (i = 0; i < maxCount; i++)
                    {
                        strReturn += array[i] + " ";
                    }
                 lbBody.Text = strReturn + "...";
                 }
                }//foreach (RepeaterItem item in this.repeater.Items)
            }
        }//public string SetLabelBody

        public int CountString(string s)
        {
            // Counts space-separated parts after trimming, so "a b c" gives 3.
            string[] array = s.Trim().Split(' ');
            return array.Length;
        }

        public bool SetShowPicture
        {
            set
            {
                this.showPicture = value;
                // Every item template must contain an HtmlImage with id imageUser; the cast and
                // the Visible assignment apply the flag row by row.
                foreach (RepeaterItem item in this.repeater.Items)
                {
                    this.img = (HtmlImage)item.FindControl("imageUser");
                    this.img.Visible = showPicture;
                }

            }// set
        }// public bool SetShowPicture

        public int FolderID
        {
            get { return folderID; }
            set { folderID = value; }
        }

        public string FileDirRef
        {
            get { return fileDirRef; }
            set { fileDirRef = value; }
        }
        public DataTable SetTopSubjects
        {
            set
            {
                // Binding here fires repeater_ItemDataBound for each row, which is where the
                // client-side handlers get wired.
                repeater.DataSource = value;
                repeater.DataBind();
            }

        }//public DataTable SetTopSubjects

        protected override void OnPreRender(EventArgs e)
        {
            // This runs on every request after the postback command handlers, so the list is
            // rebuilt and rebound after any reply, delete or update.
            base.OnPreRender(e);
        
            //--retrieve list of discussion boards
            DisWP.GetDataSourceCK = presenter.DiscussionList();
          
            // DisList stays null until the editor part has applied once; until then the roll shows
            // every board the model lists.
            if (DisWP.DisList != null)
            {
                presenter.Init(DisWP.PostNum, DisWP.WordNum, DisWP.ShowPicture, DisWP.DisList);
            
            }
           
            else
                presenter.Init(DisWP.PostNum, DisWP.WordNum, DisWP.ShowPicture, presenter.DiscussionList());
            
        }//protected override void OnPreRender(EventArgs e)

        protected void repeater_ItemDataBound(object sender,RepeaterItemEventArgs e)
        {
            //**********************************************
            // onClick btn control showing textbox
            //**********************************************
            ImageButton btnReply = (ImageButton)e.Item.FindControl("imgReply");
            TextBox txtReply = (TextBox)e.Item.FindControl("txtReply");
            Button btnSubmitReply = (Button)e.Item.FindControl("btnSubmitReply");
            // Each onclick returns the result of the named client script, so a false result
            // cancels the postback. ClientID is used because server IDs repeat in every repeater
            // row.
            btnSubmitReply.Attributes.Add("onclick", "return ValidateReply('" + txtReply.ClientID + "');");
            btnReply.Attributes.Add("onclick", " return HideShowReply('" + btnReply.ClientID + "','" + e.Item.FindControl("divPostReply").ClientID + "','"+txtReply.ClientID+"'); ");
            ImageButton btnUpdateReply = (ImageButton)e.Item.FindControl("btlUpdateReply");
            TextBox txbUpdateReply = (TextBox)e.Item.FindControl("txbUpdateReply");
            Button btnUpdateReplySubmit = (Button)e.Item.FindControl("btnUpdateReplySubmit");
            btnUpdateReplySubmit.Attributes.Add("onclick", "return ValidateReply('" + txbUpdateReply.ClientID + "');");
            btnUpdateReply.Attributes.Add("onclick", " return HideShowUpdateReply('" + btnUpdateReply.ClientID + "','" + e.Item.FindControl("divUpdateReply").ClientID + "','"+txbUpdateReply.ClientID+"'); ");
        }

        protected void repeater_ItemCommand( Object source,RepeaterCommandEventArgs e )
        {
            Label lbValue;
            int folderID;
            string fileDirRef;

            // Each command reads the row's data from hidden labels in the item template. The
            // exception is cmReplies, which redirects to the target carried in CommandArgument.
            switch (e.CommandName)
            {
                case "cmReplies":
                    //**********************************************
                    // this finds the threaded posts
                    //**********************************************
                    Response.Redirect(e.CommandArgument.ToString());
                    break;

                case "SubmitReply":
                    //**********************************************
                    // this submits the post
                    //**********************************************
                    
                    lbValue = (Label)e.Item.FindControl("lblFolderID");
                    // int.Parse throws if the label is empty or not numeric.
                    folderID = int.Parse(lbValue.Text);

                    lbValue = (Label)e.Item.FindControl("lblFileDirRef");
                    fileDirRef = lbValue.Text;

                    TextBox txtReply = (TextBox)e.Item.FindControl("txtReply");
                    string body = txtReply.Text;

                    presenter.ReplyDiscussion(fileDirRef, folderID, body);
                    break;
                
                case "cmDelete":
                    //**********************************************
                    // this the delete headers
                    //**********************************************
                    
                    lbValue = (Label)e.Item.FindControl("lblFolderID");
                    folderID = int.Parse(lbValue.Text);

                    lbValue = (Label)e.Item.FindControl("lblFileDirRef");
                    fileDirRef = lbValue.Text;

                    lbValue = (Label)e.Item.FindControl("lblReplyID");
                    int replyID = int.Parse(lbValue.Text);

                    lbValue = (Label)e.Item.FindControl("lblIsSubject");
                    // bool.Parse accepts "True" or "False" in any letter case; any other text
                    // throws.
                    bool isSubject =bool.Parse( lbValue.Text);

                    // A subject row is deleted by board path and folder ID alone, while a reply
                    // row also passes its reply ID.
                    if(isSubject==false)
                        presenter.DeleteReplyDiscussion(fileDirRef, folderID, replyID);
                    else
                        presenter.DeleteSubjectDiscussion(fileDirRef, folderID);
                    break;

                case "cmUpdateReplySubmit":
                    //**********************************************
                    // this is the update reply
                    //**********************************************
                    lbValue = (Label)e.Item.FindControl("lblFolderID");
                    folderID = int.Parse(lbValue.Text);

                    lbValue = (Label)e.Item.FindControl("lblFileDirRef");
                    fileDirRef = lbValue.Text;

                    lbValue = (Label)e.Item.FindControl("lblReplyID");
                    replyID = int.Parse(lbValue.Text);

                    lbValue = (Label)e.Item.FindControl("lblPostedBy");
                    // The poster's name shown in the row is passed to the update as the editor
                    // name.
                    var nameEditor = lbValue.Text;

                    TextBox txbUpdateReply = (TextBox)e.Item.FindControl("txbUpdateReply");
                    string updatedBody = txbUpdateReply.Text;

                    presenter.UpdateReply(fileDirRef, folderID, replyID, updatedBody, nameEditor);
                    
                    break;
            }//swtch
        }//protecte repeater_ItemCommand
    }
}

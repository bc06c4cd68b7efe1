/*
 * Hosts a configurable discussion-roll web part. CreateChildControls loads the user control from
 * the ascx path and hands it this instance, so the control can read the post count, word count,
 * picture flag and chosen boards when it renders. The nested editor part lists the boards from the
 * model as checkboxes. SyncChanges ticks the boards already stored in DisList, and ApplyChanges
 * rewrites DisList from the ticked boxes. GetDataSourceCK is filled by the user control during its
 * pre-render and read back through DataSourceCK.
 */
using System.ComponentModel;
using System.Collections;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Collections.Generic;
using DiscussionRoll.Model;

namespace DiscussionRoll.DiscussionRollWP
{
    [ToolboxItemAttribute(false)]
    public class DiscussionRollWP : WebPart
    {
        // Visual Studio might automatically update this path when you change the Visual Web Part project item.
        private const string _ascxPath = @"~/_CONTROLTEMPLATES/DiscussionRoll/DiscussionRollWP/DiscussionRollWPUserControl.ascx";

        /// <summary>
        /// Held as text and parsed with uint.Parse by the presenter, so a value such as "-1" or
        /// "five" throws at render time, while "0" yields an empty table.
        /// </summary>
        private string postnum = "5";
        /// <summary>
        /// Parsed with int.Parse when bodies are truncated: with "50", any body longer than 50
        /// space-separated parts is cut to its first 50 followed by "...".
        /// </summary>
        private string wordNum = "50";
        private bool showPicture = true;
        private List<string> disList;

        protected override void CreateChildControls()
        {
            // DisWP is assigned before Controls.Add because adding the control runs its lifecycle
            // up to the page's current stage, and its OnPreRender dereferences DisWP.
            DiscussionRollWPUserControl control = (DiscussionRollWPUserControl)Page.LoadControl(_ascxPath);
            control.DisWP = this;
            Controls.Add(control);
        }

        public override EditorPartCollection CreateEditorParts()
        {
            ArrayList editorParts = new ArrayList();

            // an editor part to filter the list of discussion boards
            DiscussionEditorWP editorPart = new DiscussionEditorWP();
            editorPart.Title = "Disscusion Lists";
            // Suffixing the web part's own ID keeps the editor part ID unique when several of
            // these parts sit on one page.
            editorPart.ID = this.ID + "_editorPart1";
            editorPart.ToolTip = "Disscusion Lists";

            editorParts.Add(editorPart);

            return new EditorPartCollection(editorParts);
        }

        [System.ComponentModel.Category("DiscussionRoll Properties")]
        [WebDisplayName("Numbers of posts")]
        [WebDescription("Numbers of posts to be displayed")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        public string PostNum
        {
            get { return postnum; }
            set { postnum = value; }
        }


        [System.ComponentModel.Category("DiscussionRoll Properties")]
        [WebDisplayName("Words of posts")]
        [WebDescription("Numbers of words to be displayed per discussion")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        public string WordNum
        {
            get { return wordNum; }
            set { wordNum = value; }
        }


        /// <summary>
        /// Unlike the other settings this is personalized per user, so each user may show or hide
        /// author pictures independently of the shared configuration.
        /// </summary>
        [System.ComponentModel.Category("DiscussionRoll Properties")]
        [WebDisplayName("Show picture")]
        [WebDescription("Show\\Hide author's picture")]
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(true)]
        public bool ShowPicture
        {
            get { return showPicture; }
            set { showPicture = value; }
        }


        /// <summary>
        /// Holds the values of the boards ticked in the editor part; while it is null, the user
        /// control falls back to every board the model returns.
        /// </summary>
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public List<string> DisList
        {
            get { return this.disList; }
            set { this.disList = value; }
        }

        public override object WebBrowsableObject
        {
            get
            {
                return this;
            }
        }

        //-- This is how we will get the datasource

        private List<string> getDataSourceCK;
        

        /// <summary>
        /// Written by the user control in OnPreRender with the full board list; it stays null until
        /// that point in the request.
        /// </summary>
        public List<string>  GetDataSourceCK
        {
            get { return this.getDataSourceCK; }
            set { this.getDataSourceCK = value; }
        }
      

        /// <summary>
        /// Returns the same list as GetDataSourceCK, so it is null before the user control's
        /// pre-render has run.
        /// </summary>
        public List<string> DataSourceCK()
        {
            return GetDataSourceCK;
            
        }

        //***************************************
        //-- This is how we are doing multiselect checkbox
        public class DiscussionEditorWP : EditorPart
        {
            Label label = new Label();
            
            CheckBoxList ckList;
            protected override void CreateChildControls()
            {
                base.CreateChildControls();
                Model.IModel model = new Model.Model();


                label.Text = "Choose discussion lists";

                ckList = new CheckBoxList();
                // The model returns a List<string>, so each checkbox's text and value are the same
                // board string, which is what DisList stores and FindByValue matches.
                ckList.DataSource = model.GetListDiscussionBoard();
                ckList.DataBind();
                this.Controls.Add(label);
                this.Controls.Add(ckList);
            }

            public override bool ApplyChanges()
            {
                // Make sure controls are initialized before accessing them.
                this.EnsureChildControls();
                
                // Extract the changes from the editor controls,
                // and update the properties of the Web Part
                DiscussionRollWP discussionWP = WebPartToEdit as DiscussionRollWP;
                if (discussionWP != null)
                {
                    // A part that has never been edited has no list yet, so one is created here to
                    // give the clear-then-add below a target.
                    if (discussionWP.DisList == null)
                    {
                        discussionWP.DisList = new List<string>();

                    }
                    // Clearing first makes the stored selection exactly the ticked boxes;
                    // unticking every box leaves an empty, non-null list.
                    discussionWP.DisList.Clear();

                    foreach (ListItem l in ckList.Items)
                    {
                        if (l.Selected)
                        {
                            discussionWP.DisList.Add(l.Value);
                        }
                    }
                }
                return true;
            }

            public override void SyncChanges()
            {

                // Make sure controls are initialized before accessing them.
                this.EnsureChildControls();

                // Obtain a reference to the current Web Part instance.
                DiscussionRollWP  discussionWP = WebPartToEdit as DiscussionRollWP;
               
                if (discussionWP != null && discussionWP.DisList != null)
                {
                    // This only ticks boxes; stored values with no matching checkbox, such as a
                    // board the model no longer returns, are skipped.
                    foreach (string l in discussionWP.DisList)
                    {
                        ListItem item = ckList.Items.FindByValue(l);
                        if (item != null)
                            item.Selected = true;
                    }
                }
            }
        }
    }
}

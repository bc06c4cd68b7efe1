/*
 * Reads and changes SharePoint discussion boards in the root web and the subwebs returned for the
 * current user. GetTopSubjects and GetListDiscussionBoard walk those webs and match boards by
 * title. GetTopSubjects builds DataTables whose rows carry FileDirRef, FolderID and ReplyID
 * values. The reply, edit and delete methods take those same values back, finding a list by
 * FileDirRef and an item by ID. Each row's user display name, picture and personal site come from
 * the user profile service through GetUserDetails, which packs them into one '^'-separated string
 * under elevated privileges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.Office.Server.UserProfiles;
using System.Security.Policy;

namespace DiscussionRoll.Model
{
    /// <summary>
    /// Every method reads SPContext.Current, so calls need a live SharePoint request context.
    /// </summary>
    class Model : IModel
    {
        /// <summary>
        /// Returns at most postnum rows, newest first, mixing subject and reply rows from each
        /// board whose title is in listdisboname. Each board gives up to postnum subjects, and each
        /// subject up to postnum replies. The per-board tables are merged, sorted by Modified and
        /// cut to postnum. Example: postnum 3, where one board yields a subject with two replies
        /// and another yields a subject with one reply, makes five rows, of which the three newest
        /// are returned.
        /// </summary>
        public DataTable GetTopSubjects(uint postnum, List<string> listdisboname)
        {
            DataSet ds = new DataSet();
            SPQuery spq = new SPQuery();
            // Subjects are ordered by latest discussion activity, so RowLimit keeps the postnum
            // most recently active subjects per board.
            spq.Query = "<OrderBy><FieldRef Name='DiscussionLastUpdated' Ascending='False' /></OrderBy>";
            spq.RowLimit = postnum;

            // The subwebs fetched here are disposed after the loop. The root web is appended so
            // that boards at the top level are searched too.
            List<SPWeb> Webs = SPContext.Current.Web.Site.RootWeb.GetSubwebsForCurrentUser().ToList();
            Webs.Add(SPContext.Current.Site.RootWeb);
            foreach (SPWeb web in Webs)
            {
                foreach (SPList list in web.Lists)
                {
                    // Boards are matched by title only, so boards with the same title in different
                    // webs are all read.
                    if (list.BaseTemplate.ToString() == "DiscussionBoard" && listdisboname.Contains(list.Title))
                    {
                        // This schema must match Alldt below, because Merge lines up columns by
                        // name. ItemChildCount is typed string but is given an int, which the
                        // DataTable converts.
                        DataTable dt = new DataTable();  //create datatable
                        dt.Columns.Add("Title", System.Type.GetType("System.String"));
                        dt.Columns.Add("Body", System.Type.GetType("System.String"));
                        dt.Columns.Add("Editor", System.Type.GetType("System.String"));
                        dt.Columns.Add("Modified", System.Type.GetType("System.String"));
                        dt.Columns.Add("ItemChildCount", System.Type.GetType("System.String"));
                        dt.Columns.Add("ListDiscusName", System.Type.GetType("System.String"));
                        dt.Columns.Add("PictureUrl", System.Type.GetType("System.String"));
                        dt.Columns.Add("SiteUrl", System.Type.GetType("System.String"));
                        dt.Columns.Add("FolderCTID", System.Type.GetType("System.String"));
                        dt.Columns.Add("FolderID", System.Type.GetType("System.String"));
                        dt.Columns.Add("FileDirRef", System.Type.GetType("System.String"));
                        dt.Columns.Add("ReplyID", System.Type.GetType("System.String"));
                        dt.Columns.Add("IsSubject", System.Type.GetType("System.Boolean"));
                        // One query object serves every subject in this board; only its Folder is
                        // changed per subject.
                        SPQuery spqReply = new SPQuery();
                        spqReply.Query = "<OrderBy><FieldRef Name='Modified' Ascending='False' /></OrderBy>";
                        spqReply.RowLimit = postnum;
                        SPListItemCollection collListItem = list.GetItems(spq);
                        if (collListItem != null)
                        {
                            foreach (SPListItem listitem in collListItem)
                            {
                                
                                string subjectTitle = listitem["Title"].ToString();
                                string subjectBody = "";
                                if (listitem["Body"] != null)
                                {
                                    subjectBody = listitem["Body"].ToString();
                                }
                                // Each branch of GetUserDetails yields name^picture^site, so
                                // indexes 0 to 2 exist.
                                string[] infoUserSubject = GetUserDetails(listitem["Editor"].ToString()).Split('^');
                                string subjectEditor = infoUserSubject[0];
                                // Normalised to MM/dd/yyyy HH:mm:ss so that the computed
                                // ModifiedDate column can convert it back for sorting.
                                string subjectModified = DateTime.Parse(listitem["Modified"].ToString()).ToString("MM/dd/yyyy HH:mm:ss");
                                int subjectComment = int.Parse(listitem["ItemChildCount"].ToString());
                                string subjectStatus = list.Title;
                                string subjectPicture = infoUserSubject[1];
                                string subjectSiteUrl = infoUserSubject[2];
                                string subjectFolderCt = "http://" + web.Url.Split('/')[2] + listitem["FileDirRef"].ToString() + "/Flat.aspx?RootFolder=" + listitem["FileDirRef"].ToString().Substring(1) + "/" + listitem.Folder.Name
                                    + "&FolderCTID=" + listitem["ContentTypeId"];
                                string subjectFolder = listitem["ID"].ToString();
                                string filedirref = listitem["FileDirRef"].ToString();
                                bool isSubject = true;

                                // A subject row puts its own ID in both FolderID and ReplyID and
                                // sets IsSubject to true.
                                dt.Rows.Add(subjectTitle, subjectBody, subjectEditor, subjectModified, subjectComment, subjectStatus,
                                    subjectPicture, subjectSiteUrl, subjectFolderCt, subjectFolder, filedirref, subjectFolder, isSubject); //add rows

                                // Scoping the query to the subject's folder returns only that
                                // subject's replies.
                                spqReply.Folder = listitem.Folder;
                                SPListItemCollection collReplyItem = list.GetItems(spqReply);
                                if (collReplyItem != null)
                                {
                                    foreach (SPListItem replyItem in collReplyItem)
                                    {
                                        string replyTitle = replyItem["DiscussionTitle"].ToString();
                                        string replyBody = "";
                                        if (replyItem["TrimmedBody"] != null)
                                        {
                                            replyBody = replyItem["TrimmedBody"].ToString();
                                        }
                                        string[] infoUserReply = GetUserDetails(replyItem["MyEditor"].ToString()).Split('^');
                                        string replyEditor = infoUserReply[0];
                                        string replyModified = DateTime.Parse(replyItem["Modified"].ToString()).ToString("MM/dd/yyyy HH:mm:ss");
                                        string replyStatus = list.Title;
                                        string replyPicture = infoUserReply[1];
                                        string replySiteUrl = infoUserReply[2];
                                        bool reply = false;
                                        string replyID = replyItem["ID"].ToString();

                                        // Reply rows repeat the parent's comment count, folder
                                        // URL, FolderID and FileDirRef, so callers can act on the
                                        // thread from any row. ReplyID holds the reply's own ID
                                        // and IsSubject is false.
                                        dt.Rows.Add(replyTitle, replyBody, replyEditor, replyModified, subjectComment,
                                            replyStatus,
                                        replyPicture, replySiteUrl, subjectFolderCt, subjectFolder, filedirref, replyID, reply); //add rows
                                    }
                                }
                            }
                            // A board whose item collection is null adds no table.
                            ds.Tables.Add(dt);
                        }
                    }
                }
            }
            // The context's root web is taken out first, so only the subwebs fetched for this call
            // are disposed.
            Webs.Remove(SPContext.Current.Site.RootWeb);
            Webs.ForEach(web => web.Dispose());

            DataTable Alldt = new DataTable();  //create datatable
            Alldt.Columns.Add("Title", System.Type.GetType("System.String"));
            Alldt.Columns.Add("Body", System.Type.GetType("System.String"));
            Alldt.Columns.Add("Editor", System.Type.GetType("System.String"));
            Alldt.Columns.Add("Modified", System.Type.GetType("System.String"));
            Alldt.Columns.Add("ItemChildCount", System.Type.GetType("System.String"));
            Alldt.Columns.Add("ListDiscusName", System.Type.GetType("System.String"));
            Alldt.Columns.Add("PictureUrl", System.Type.GetType("System.String"));
            Alldt.Columns.Add("SiteUrl", System.Type.GetType("System.String"));
            Alldt.Columns.Add("FolderCTID", System.Type.GetType("System.String"));
            Alldt.Columns.Add("FolderID", System.Type.GetType("System.String"));
            Alldt.Columns.Add("FileDirRef", System.Type.GetType("System.String"));
            Alldt.Columns.Add("ReplyID", System.Type.GetType("System.String"));
            Alldt.Columns.Add("IsSubject", System.Type.GetType("System.Boolean"));

            foreach (System.Data.DataTable tab in ds.Tables)
            {
                Alldt.Merge(tab);
            }
            // The computed column parses the normalised Modified string into a DateTime. Sorting
            // the string itself would order rows by month before year.
            Alldt.Columns.Add("ModifiedDate", System.Type.GetType("System.DateTime"), "Convert(Modified, 'System.DateTime')");
            Alldt.DefaultView.Sort = "ModifiedDate DESC";
            // ToTable materialises the view in sorted order, so Rows[i] below runs from newest to
            // oldest.
            Alldt = Alldt.DefaultView.ToTable();
            // Clone copies the schema, including ModifiedDate, without any rows.
            DataTable dTable = Alldt.Clone();
            // With fewer than postnum rows, every row is copied; otherwise only the first postnum,
            // which are the newest.
            if (Alldt.Rows.Count < postnum)
            {
                foreach (DataRow row in Alldt.Rows)
                {
                    dTable.ImportRow(row);
                }
            }
            else
            {
                for (int i = 0; i < postnum; i++)
                {
                    dTable.ImportRow(Alldt.Rows[i]);
                }
            }
            
            return dTable;
        }

        /// <summary>
        /// Returns the titles of discussion boards in the root web and the current user's subwebs,
        /// limited to webs where the user has ViewPages. Distinct collapses boards that share a
        /// title across webs, which fits GetTopSubjects selecting boards by title.
        /// </summary>
        public List<string> GetListDiscussionBoard()
        {
            List<string> listdiscussionboard = new List<string>();
            List<SPWeb> Webs = SPContext.Current.Web.Site.RootWeb.GetSubwebsForCurrentUser().ToList();
            Webs.Add(SPContext.Current.Site.RootWeb);
            foreach(SPWeb web in Webs)
            {
                if (web.DoesUserHavePermissions(web.CurrentUser.LoginName, SPBasePermissions.ViewPages))
                {
                    foreach (SPList list in web.Lists)
                    {
                        if (list.BaseTemplate.ToString() == "DiscussionBoard")
                        {
                            listdiscussionboard.Add(list.Title);
                        }
                    }
                }
            }
            Webs.Remove(SPContext.Current.Site.RootWeb);
            Webs.ForEach(web => web.Dispose());
            return listdiscussionboard.Distinct().ToList();
        }

        /// <summary>
        /// Runs the profile lookup under elevated privileges and returns
        /// "displayName^pictureUrl^personalSiteUrl". A GetUser instance carries input and output
        /// because the elevated delegate takes no arguments and returns nothing.
        /// </summary>
        public string GetUserDetails(string user)
        {
            GetUser getUser = new GetUser();
            getUser.user = user;
            getUser.result = "";
            getUser.picUrl = "";
            getUser.siteUrl = "";
            getUser.displayName = "";
            SPSecurity.RunWithElevatedPrivileges(getUser.getInformationElevate);
            return getUser.result;
        }
         private sealed class GetUser
        {
            public string result, picUrl, siteUrl, displayName;
            public string user;
            public GetUser()
            {
                
            }
            /// <summary>
            /// Falls back to fixed placeholder strings for System Account and for users with no
            /// profile, so every branch keeps the three-part shape.
            /// </summary>
            public void getInformationElevate()
            {
                // A field value of the form "12;#Name" is cut to the text after '#' before it is
                // compared and looked up.
                if (user.Contains('#'))
                {
                    string[] arrUser = user.Split('#');
                    user = arrUser[1];
                }
                if (user != "System Account")
                {
                    // The current site's service context gives access to the user profile service.
                    SPServiceContext ctx = SPServiceContext.GetContext(SPContext.Current.Site);
                    UserProfileManager mgr = new UserProfileManager(ctx);
                    UserProfile up = null;
                    if (mgr.UserExists(user))
                    {
                        up = mgr.GetUserProfile(user);

                        // A user without a picture gets the placeholder image.
                        if (up["PictureURL"].Value != null)

                            picUrl = up["PictureUrl"].Value.ToString();
                        else picUrl = "/_layouts/images/o14_person_placeholder_96.png";
                        siteUrl = up.PersonalUrl.AbsoluteUri;
                        displayName = up.DisplayName;
                        result = displayName + "^" + picUrl + "^" + siteUrl;
                    }
                    else
                    {
                        result = "User Not Found^/_layouts/images/o14_person_placeholder_96.png^/_layouts/userdisp.aspx?ID=0";
                    }
                }
                else result = "System Account^/_layouts/images/o14_person_placeholder_96.png^ ";
            }
        }
        /// <summary>
        /// Adds a reply to subject id in the list at fileDirRef, which is the FileDirRef column
        /// from GetTopSubjects. Body and TrimmedBody both get the text because GetTopSubjects reads
        /// reply text from TrimmedBody.
        /// </summary>
        public void ReplyDiscussion(string fileDirRef,int id,string body)
        {
            SPSite spSite = Microsoft.SharePoint.SPContext.Current.Site;
            SPWeb spWeb = spSite.OpenWeb();
            SPList spList = spWeb.GetList(fileDirRef);

            SPListItem spListItem = spList.GetItemById(id);
            // CreateNewDiscussionReply creates the new reply item under the given subject.
            SPListItem reply = SPUtility.CreateNewDiscussionReply(spListItem);
            reply["Body"] = body;
            reply["TrimmedBody"] = body;
            reply.Update();
        }

        /// <summary>
        /// Deletes reply idReply only if it lies in the folder of subject idSubject. If no item in
        /// that folder has that ID, nothing is deleted and no error is raised.
        /// </summary>
        public void DeleteReplyDiscussion(string fileDirRef, int idSubject, int idReply)
        {
            SPSite spSite = Microsoft.SharePoint.SPContext.Current.Site;
            SPWeb spWeb = spSite.OpenWeb();
            SPList spList = spWeb.GetList(fileDirRef);

            SPListItem spListItem = spList.GetItemById(idSubject);
            SPListItem listItemDelete = null;
            SPQuery spq = new SPQuery();
            spq.Folder = spListItem.Folder;
            SPListItemCollection collListItem = spList.GetItems(spq);
            try
            {
                foreach (SPListItem listitem in collListItem)
                {
                    if (listitem.ID == idReply)
                    {
                        listItemDelete = listitem;
                        break;
                    }
                }
                // Unsafe updates are switched on only around the delete.
                spWeb.AllowUnsafeUpdates = true;
                if (listItemDelete != null)
                {
                    listItemDelete.Delete();
                }
                spWeb.AllowUnsafeUpdates = false;
            }
            catch (SPException)
            {
                // Any SPException from the scan or the delete is rethrown as a new SPException
                // with a fixed permission message.
                throw new SPException(" You don't have permission!");
            }
        }
        /// <summary>
        /// Deletes the subject item with the given ID; replies to a subject are stored in its
        /// folder. Only exceptions inside the try are rewrapped; those from opening the list or
        /// fetching the item propagate as thrown.
        /// </summary>
        public void DeleteSubjectDiscussion(string fileDirRef, int idSubject)
        {
            SPSite spSite = Microsoft.SharePoint.SPContext.Current.Site;
            SPWeb spWeb = spSite.OpenWeb();
            SPList spList = spWeb.GetList(fileDirRef);
            SPListItem spListItem = spList.GetItemById(idSubject);
            try
            {
                spWeb.AllowUnsafeUpdates = true;
                if (spListItem != null)
                {
                    spListItem.Delete();
                }
                spWeb.AllowUnsafeUpdates = false;
            }
            catch (SPException)
            {
                throw new SPException(" You don't have permission!");
            }
        }

        /// <summary>
        /// Replaces the text of reply idReply within the folder of subject idSubject when the user
        /// has EditListItems on the web or is the reply's author. The author check splits the
        /// Author value at '#' and compares the part after it with the login name. Because of ||,
        /// it runs only when EditListItems is missing. If neither check passes, or the reply is not
        /// in that folder, the method returns without changes.
        /// </summary>
        public void UpdateReply(string fileDirRef, int idSubject, int idReply, string body, string nameEditor)
        {
            SPSite spSite = SPContext.Current.Site;
            SPWeb spWeb = spSite.OpenWeb();

            string loginName = spWeb.CurrentUser.LoginName;
            try
            {
                if (spWeb.DoesUserHavePermissions(loginName, SPBasePermissions.EditListItems) || spWeb.GetList(fileDirRef).GetItemById(idReply)["Author"].ToString().Split('#')[1] == loginName)
                {
                    SPList spList = spWeb.GetList(fileDirRef);
                    SPListItem spListItem = spList.GetItemById(idSubject);

                    SPListItem listItemUpdate = null;
                    SPQuery spq = new SPQuery();
                    spq.Folder = spListItem.Folder;
                    SPListItemCollection collListItem = spList.GetItems(spq);
                    foreach (SPListItem listitem in collListItem)
                    {
                        if (listitem.ID == idReply)
                        {
                            listItemUpdate = listitem;
                            break;
                        }
                    }
                    if (listItemUpdate != null)
                    {
                        listItemUpdate["Body"] = body;
                        listItemUpdate["TrimmedBody"] = body;
                        listItemUpdate.Update();
                    }
                }
            }
            catch (SPException)
            {
                throw new SPException(" You don't have permission!");
            }
        }
    }
}

/*
 * Mediates between the view and a Model instance created in its constructor. Init parses the post
 * count, fetches that many top subjects from the chosen boards, strips HTML from each Body, then
 * pushes the table, word count and picture flag to the view in that order. Reply, delete and
 * update calls forward to the model, and replies have their line breaks converted to <br /> first.
 */
using DiscussionRoll.Model;
using System.Data;
using System.Data.SqlClient;
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web;
using DiscussionRoll.View;
namespace DiscussionRoll.Presenter
{
    public class DiscussionPresenter
    {
        private IView view;
        private IModel model;

        public DiscussionPresenter(IView view)
        {
            // Init writes to the view, so a null view is rejected at construction rather than
            // failing later.
            if (view == null)
                throw new ArgumentNullException("View may not be null");
            this.view = view;
            model = new Model.Model();
        }
        
        public DataTable DataProcessing(uint postNum, List<string> disList)
        {
            DataTable dtbTopSubjects = new DataTable();
            // A post count of 0 skips the model and returns an empty table with no columns, so the
            // repeater binds nothing.
            if (postNum != 0)
            {
                dtbTopSubjects = model.GetTopSubjects(postNum,  disList);
                string body;
                foreach (DataRow drBody in dtbTopSubjects.Rows)
                {
                    body = drBody.Field<string>("Body");
                    // Null or empty bodies are left unchanged, since GetTextFromHTML needs a
                    // string to search.
                    if (body != "" && body != null)
                    {
                        drBody.SetField<string>("Body", GetTextFromHTML(body));
                    }
                }
            }
            return dtbTopSubjects;
        }

        public List<string> DiscussionList()
        {
            return model.GetListDiscussionBoard();
        }
        public void Init(string postNum, string wordNum, bool showPicture, List<string> disList)
        {
            // The table must be bound first, because the next two setters walk the repeater items
            // it creates.
            view.SetTopSubjects = DataProcessing(uint.Parse(postNum), disList);
            view.SetLabelBody = wordNum;
            view.SetShowPicture = showPicture;

        }

        private static string GetTextFromHTML(string strHtml)
        {
            string strTemp = "";
            if (strHtml.Contains("<div") == true)
            {
                if (strHtml.Contains("</div>") == true)
                {
                    // Drops everything up to and including the first "\">". Example: "<div
                    // class=\"x\"><p>Hi<br /><br /></p></div>" becomes "<p>Hi<br /><br
                    // /></p></div>". The replacements then leave "Hi<br /><br />", and the
                    // trailing check trims it to "Hi".
                    strTemp = strHtml.Remove(0, strHtml.IndexOf("\">") + 2);
                    strTemp = strTemp.Replace("<div>", "");
                    strTemp = strTemp.Replace("</div>", "");
                    strTemp = strTemp.Replace("<p>", "");
                    strTemp = strTemp.Replace("</p>", "");
                    // Remove <br /> in the end of body
                    if (strTemp.EndsWith("<br /><br />") == true)
                        strTemp = strTemp.Substring(0, strTemp.LastIndexOf("<br /><br />"));
                }
            }
            return strTemp;
        }


        public void ReplyDiscussion(string fileDirRef, int id, string body)
        {
            // Converts Windows line breaks typed in the reply box into HTML breaks so they show in
            // the rendered post: "a\r\nb" becomes "a<br />b".
            body = body.Replace("\r\n", "<br />");
            model.ReplyDiscussion(fileDirRef, id, body);
        }

        public void DeleteReplyDiscussion(string fileDirRef, int idSubject, int idReply)
        {
            model.DeleteReplyDiscussion(fileDirRef, idSubject, idReply);
        }

        public void DeleteSubjectDiscussion(string fileDirRef, int idSubject)
        {
            model.DeleteSubjectDiscussion(fileDirRef, idSubject);
        }
        public void  UpdateReply(string fileDirRef, int idSubject, int idReply, string body, string nameEditor)
        {
            model.UpdateReply(fileDirRef, idSubject,  idReply, body,  nameEditor);
        }
    }
}

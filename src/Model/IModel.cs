/*
 * Declares the data operations the discussion roll needs: reading recent subjects and replies from
 * chosen discussion boards, listing board titles, and posting, editing or deleting replies and
 * subjects.
 */
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Data;

namespace DiscussionRoll.Model
{
    public interface IModel
    {
        DataTable GetTopSubjects(uint postNumber, List<string> listBoName);

        List<string> GetListDiscussionBoard();

        void ReplyDiscussion(string fileDirRef, int id, string body);
        void DeleteReplyDiscussion(string fileDirRef, int idSubject, int idReply);
        void DeleteSubjectDiscussion(string fileDirRef, int idSubject);
        void UpdateReply(string fileDirRef, int idSubject, int idReply, string body, string nameEditor);
    }
}

/*
 * Holds one comment on an issue: the author's ID string, user name, text and a non-nullable
 * timestamp.
 */
using System;
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class Comments
    {
        public int ID { get; set; }
        public int IssueID { get; set; }
        public string CommentedBy { get; set; }
        public string UserName { get; set; }
        public string UserComments { get; set; }
        public DateTime TimeStamp { get; set; }
    }
}

/*
 * Describes one file attached to an issue: the uploader's ID and full name, the upload date kept
 * as a string, and a path.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class Attachment
    {
        public int AttachmentID { get; set; }
        public int IssueID { get; set; }
        public string FileName { get; set; }
        public int UserID { get; set; }
        public string FullName { get; set; }
        public string UploadDate { get; set; }
        public string Path { get; set; }
    }
}

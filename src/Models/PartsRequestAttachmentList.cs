/*
 * Has the same fields as PartsRequestAttachment, plus the uploader's full name for listing.
 */
using System;

namespace Fab2ApprovalSystem.Models
{
    [Serializable]
    public class PartsRequestAttachmentList
    {
        public int AttachmentID { get; set; }
        public int PRNumber { get; set; }
        public String FileName { get; set; }
        public int UserID { get; set; }
        public String UploadDate { get; set; }
        public String FullName { get; set; }
    }
}

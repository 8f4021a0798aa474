/*
 * Links one uploaded file to a parts request by number, with the uploader's ID and the upload date
 * kept as a string.
 */
using System;

namespace Fab2ApprovalSystem.Models
{
    [Serializable]
    public class PartsRequestAttachment
    {
        public int AttachmentID { get; set; }
        public int PRNumber { get; set; }
        public String FileName { get; set; }
        public int UserID { get; set; }
        public String UploadDate { get; set; }
    }
}

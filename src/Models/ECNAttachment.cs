/*
 * Describes one file attached to an ECN. UploadDate is a string, so it is shown as stored and
 * never parsed as a date here.
 */
namespace Fab2ApprovalSystem.Models
{
    public class ECNAttachment
    {
        public int AttachmentID { get; set; }
        public int ECNNumber { get; set; }
        public string FileName { get; set; }
        public int UserID { get; set; }
        public string FullName { get; set; }
        public string UploadDate { get; set; }
        public string Path { get; set; }
    }
}

/*
 * Describes one file attached to a work request hold step: its GUID string, name, extension, type
 * and comments, the upload time and uploader, revision and request keys, and the ID of an earlier
 * attachment.
 */
using System;
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class LTWorkRequestAttachment
    {
        public int ID { get; set; }
        public string FileGUID { get; set; }
        public string FileName { get; set; }

        public string DocType { get; set; }

        public string Comments { get; set; }

        public DateTime? UploadDateTime { get; set; }

        public int LTHoldStepID { get; set; }

        public string UploadedByName { get; set; }

        public int UploadedByID { get; set; } 

        public int Revision { get; set; }

        public int WorkRequestID { get; set; }

        public int SWRNumber { get; set; }

        public string FileExtension { get; set; }
        public int PreviousWorkRequestAttachmentID { get; set; }
    }
}

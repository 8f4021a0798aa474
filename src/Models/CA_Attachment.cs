/*
 * Describes one uploaded file: stored GUID name, original name, extension, section, uploader and
 * notes. The four nullable keys CANo, D5D6CAID, D7PAID and CAFindingsID let the same shape point
 * at whichever parent record applies, and any unused key stays null.
 */
using System;

namespace Fab2ApprovalSystem.Models
{
    public class CA_Attachment
    {
        public int ID { get; set; }
        public string FileGUID { get; set; }
        public string FileName { get; set; }
        public string FileExtension { get; set; }
        public string Section { get; set; }
        public int UploadedByID { get; set; }
        public string UploadedByName { get; set; }
        public DateTime? UploadDateTime { get; set; }
        public string Title { get; set; }
        public string RequirementsNotes { get; set; }
        public string Comments { get; set; }
        public int? CANo { get; set; }

        public int? D5D6CAID { get; set; }
        public int? D7PAID { get; set; }
        public int? CAFindingsID { get; set; }
    }
}

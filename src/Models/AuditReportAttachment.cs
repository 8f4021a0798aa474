/*
 * Describes one file attached to an audit: stored GUID name, original file name, uploader, title
 * and notes. CAFindingsID is nullable, so a file need not belong to any single finding.
 */
using System;

namespace Fab2ApprovalSystem.Models
{
    public class AuditReportAttachment
    {
        public int ID { get; set; }
        public string FileGUID { get; set; }
        public string FileName { get; set; }
        public int UploadedByID { get; set; }
        public int? CAFindingsID { get; set; }
        public string UploadedByName { get; set; }
        public DateTime? UploadDateTime { get; set; }
        public string Title { get; set; }
        public string RequirementsNotes { get; set; }
        public string Comments { get; set; }
        public int AuditNo { get; set; }
    }
}

/*
 * Row shape for an audit listing in which every value except AuditDate is a string, including
 * AuditNo and AuditScore. Columns such as Auditors or AuditedAreas hold all their entries in one
 * string. AuditDate is nullable, so a missing date can show as empty.
 */
using System;

namespace Fab2ApprovalSystem.Models
{
    public class AuditList
    {
        public string AuditNo { get; set; }
        public string AuditTitle { get; set; }
        public string AuditType { get; set; }
        public string Auditors { get; set; }
        public string PendingCAFindingsAIOwners { get; set; }
        public string PendingCAOwners { get; set; }
        public DateTime? AuditDate { get; set; }
        public string FindingCategories { get; set; }
        public string AuditedAreas { get; set; }
        public string CADisp { get; set; }
        public string CorrectiveActions { get; set; }
        public string AuditScore { get; set; }
        public string AuditStatus { get; set; }
    }
}

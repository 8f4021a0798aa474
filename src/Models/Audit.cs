/*
 * Holds one audit record: scores, dates, originator, status, people, record-lock fields and a
 * nested CAFindings entry. AuditorIDs, AuditTypeIDs and AuditedAreaIDs carry the selected
 * auditors, audit types and audited areas as integer keys, not as full objects.
 */
using System;
using System.Collections.Generic;

namespace Fab2ApprovalSystem.Models
{
    public class Audit
    {
        public int AuditNo { get; set; }
        public int OriginatorID { get; set; }
        public string OriginatorName { get; set; }
        public string AuditTitle { get; set; }
        public int AuditScore { get; set; }
        public DateTime? AuditDate { get; set; }
        public string AuditFindingCategories { get; set; }
        public int AuditStatus { get; set; }
        public string NoOfMajorNonConformities { get; set; }
        public string NoOfMinorNonConformities { get; set; }
        public string Auditees { get; set; }
        public List<int> AuditorIDs { get; set; }
        public List<int> AuditTypeIDs { get; set; }
        public List<int> AuditedAreaIDs { get; set; }
        public bool RecordLockIndicator { get; set; }
        public int RecordLockedBy { get; set; }
        public bool RecordLocked { get; set; }
        public DateTime RecordLockedDate { get; set; }
        public DateTime LastUpdateDate { get; set; }
        public CAFindings CAFindings { get; set; }

        /// <summary>
        /// Starts all three ID lists empty and CAFindings as a fresh object, so code can add IDs or
        /// set finding fields on a new Audit without null checks.
        /// </summary>
        public Audit()
        {
            AuditorIDs = new List<int>();
            AuditTypeIDs = new List<int>();
            AuditedAreaIDs = new List<int>();
            CAFindings = new CAFindings();
        }
    }
}

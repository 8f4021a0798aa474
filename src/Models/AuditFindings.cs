/*
 * Flat row for one audit finding and its linked corrective action: number, display form of that
 * number, status, owner and assignment date. The category ID is kept as a string, not an int.
 */
using System;

namespace Fab2ApprovalSystem.Models
{
    public class AuditFindings
    {
        public int ID { get; set; }
        public int AuditNo { get; set; }
        public string Findings { get; set; }
        public string ViolatedClause { get; set; }
        public string FindingType { get; set; }
        public string AuditFindingCategoryID { get; set; }
        public string FindingCategories { get; set; }
        public int CANo { get; set; }
        public string CANoDisp { get; set; }
        public string CAStatus { get; set; }
        public int CAOwnerID { get; set; }
        public string CAOwner { get; set; }
        public DateTime AssignedDate { get; set; }
    }
}

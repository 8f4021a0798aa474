/*
 * Holds one containment action row keyed by CANo, with its section, result, ECN link text, owners
 * and dates. The owner IDs are plain ints, so an unassigned row holds 0, while ECD and
 * ImplementedDate may be null.
 */
using System;

namespace Fab2ApprovalSystem.Models
{
    public class D3ContainmentAction
    {
        public int ID { get; set; }
        public int CANo { get; set; }
        public string Section { get; set; }
        public string ContainmentAction { get; set; }
        public string Result { get; set; }
        public string ECNLinks { get; set; }
        public int ResponsibilityOwnerID { get; set; }
        public int CurrentResponsibilityOwnerID { get; set; }
        public string ResponsibilityOwnerName { get; set; }
        public DateTime? ECD { get; set; }
        public DateTime? ImplementedDate { get; set; }
        public DateTime AssignedDate { get; set; }
    }
}

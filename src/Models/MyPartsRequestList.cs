/*
 * Holds one row of a parts request listing, with display names rather than IDs, a status, pending
 * approvers and the current workflow step name. Submit and close dates are nullable; the create
 * date is not.
 */
using System;

namespace Fab2ApprovalSystem.Models
{
    public class MyPartsRequestList
    {
        public int PRNumber { get; set; }
        public String Title { get; set; }
        public String Description { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime? SubmitDate { get; set; }
        public DateTime? CloseDate { get; set; }
        public String Originator { get; set; }
        public String Requestor { get; set; }
        public String TechLead { get; set; }
        public String Status { get; set; }
        public String PendingApprovers { get; set; }
        public String WorkFlowStepName { get; set; }
    }
}

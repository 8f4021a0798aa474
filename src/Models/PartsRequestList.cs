/*
 * Holds one row of a parts request listing with names instead of IDs. Unlike MyPartsRequestList,
 * its submit and close dates are not nullable, so an instance that never sets them holds
 * DateTime.MinValue.
 */
using System;

namespace Fab2ApprovalSystem.Models
{
    public class PartsRequestList
    {
        public int PRNumber { get; set; }
        public String Title { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime SubmitDate { get; set; }
        public DateTime CloseDate { get; set; }
        public String Originator { get; set; }
        public String Requestor { get; set; }
        public String TechLead { get; set; }
        public String Description { get; set; }
        public String Status { get; set; }
        public String PendingApprovers { get; set; }
    }
}

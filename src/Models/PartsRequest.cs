/*
 * Holds one parts request as stored, with users kept as numeric IDs, nullable submit, close and
 * update dates, a current step and a status string; the type is marked Serializable.
 */
using System;

namespace Fab2ApprovalSystem.Models
{
    [Serializable]
    public class PartsRequest
    {
        public int PRNumber { get; set; }
        public String Title { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime? SubmitDate { get; set; }
        public DateTime? CloseDate { get; set; }
        public int OriginatorID { get; set; }
        public int RequestorID { get; set; }
        public int TechLeadID { get; set; }
        public String Description { get; set; }
        public DateTime? LastUpdateDate { get; set; }
        public int CurrentStep { get; set; }
        public String Status { get; set; }

    }
}

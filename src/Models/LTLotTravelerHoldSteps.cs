/*
 * Describes one hold step on a lot traveler revision: where it sits and at which operation, what
 * to change, and whether the lot is held in SPN. It also records who signed off and when, revision
 * comments and update details, plus keys to the lot, the work request and the request number.
 */
using System;
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class LTLotTravelerHoldSteps
    {

        public int ID { get; set; }

        public string Location { get; set; }

        public string Operation { get; set; }

        public string OperSequence { get; set; }

        public string Description { get; set; }

        public string OperationDescription { get; set; }

        public string ChangeInstructions { get; set; }

        public bool OLHoldInSPN { get; set; }

        public string ExecutionTaskComments { get; set; }

        public string EmployeeID { get; set; }

        public bool Completed { get; set; }

        public DateTime? SignOffTime { get; set; }

        public int SignedOffBy { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "SignedOff By")]
        public string SignedOffByName { get; set; }

        public int LotTravelerRevisionID { get; set; }

        public string RevisionComments { get; set; }

        public DateTime? UpdatedDateTime { get; set; }

        /// <summary>
        /// Nullable, unlike SignedOffBy, so a step that was never updated can carry no updater at
        /// all rather than 0.
        /// </summary>
        public int? UpdatedBy { get; set; }

        public int CurrentRevision { get; set; }

        public string FileNames { get; set; }

        public int SWRNumber { get; set; }

        public int LTLotID { get; set; }

        public int WorkRequestID { get; set; }
    }
}

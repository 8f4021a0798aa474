/*
 * Gathers a lot traveler's header for a view: request number, lot and part details, revision
 * flags, lock state, a list of revisions and closure details. The constructor fills in an empty
 * hold-step object so views can bind to its fields on a fresh instance. TravelerStatus is worked
 * out from the closure date rather than stored.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class LTLotTravelerHeaderViewModel
    {
        public int ID { get; set; }
        public int SWRNumber { get; set; }
        public string LotNumber { get; set; }
        public string Title { get; set; }
        public string Status { get; set; }
        public string Originator { get; set; }
        public string WIPPartNumber { get; set; }
        public string PartDescription { get; set; }
        public string BaseFlow { get; set; }
        public bool IsITAR { get; set; }
        public DateTime? LastUpdate { get; set; }
        public string LastUpdatedBy { get; set; }
        public string PurposeOfRequest { get; set; }
        public int LotTravCurrentRevision { get; set; }   //Lot Traveler Current Revision
        public LTLotTravelerHoldSteps LTLotTravelerHoldStep { get; set; }
        public bool IsCurrentRevision { get; set; }  //flag if work request revision is current or not
        public int LTWorkRequestID { get; set; }
        public int LotTravRevID { get; set; }
        public bool RecordLockIndicator { get; set; }
        public int RecordLockedBy { get; set; }
        public int RecordLockedByName { get; set; }
        /// <summary>
        /// Not set by the constructor, so it is null until assigned.
        /// </summary>
        public List<Revision> Revisions { get; set; }
        public bool TravelerClosed { get; set; }
        public DateTime? TravelerClosedDate { get; set; }
        public string TravelerClosedBy { get; set; }
        public string TravelerClosedReason { get; set; }
        /// <summary>
        /// Reads Closed whenever TravelerClosedDate holds a value and Open when it is null. The
        /// TravelerClosed flag plays no part, so a true flag with no date still shows Open.
        /// </summary>
        public string TravelerStatus
        {
            get
            {
                if (TravelerClosedDate != null)
                {
                    return "Closed";
                }
                else
                {
                    return "Open";
                }

            }
        }

        public int WorkReqRevision { get; set; } //Work Request Revision
        public LTLotTravelerHeaderViewModel()
        {
            LTLotTravelerHoldStep = new LTLotTravelerHoldSteps();
        }
    }
}

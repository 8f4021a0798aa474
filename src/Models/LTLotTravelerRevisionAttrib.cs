/*
 * Holds one revision of a lot's traveler: its number, whether it is current, comments, the lock
 * state as an int with who locked it and when, and last-update details.
 */
using System;
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class LTLotTravelerRevisionAttrib
    {
        public int ID { get; set; }

        public int LTLotID { get; set; }

        public int RevisionNumber { get; set; }

        public bool IsCurrentRevision { get; set; }

        public string Comments { get; set; }

        public int RecordLockIndicator { get; set; }

        public int RecordLockedBy { get; set; }

        public DateTime? RecordLockedDate { get; set; }

        public int TravelerLastUpdatedBy { get; set; }

        public DateTime? TraverlerLastUpdatedDatetime { get; set; }
    }
}

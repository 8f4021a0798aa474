/*
 * One lot start checklist item of an LTWorkRequest, marking whether it is on hand and, if not, an
 * optional expected due date and comments.
 */
using System;

namespace Fab2ApprovalSystem.Models
{
    public class LTLotStartCheckList
    {
        public int ID { get; set; }
        public string Item { get; set; }
        public bool OnHand { get; set; }
        public DateTime? ExpectedDueDate { get; set; }
        public int LTWorkRequestID { get; set; }
        public string Comments { get; set; }
    }
}

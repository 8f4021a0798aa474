/*
 * Records one containment action tied to an MRB number, with original and current owner IDs, the
 * owner's name, and two optional dates.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Fab2ApprovalSystem.Models
{
    public class ContainmentActionObj
    {
        public int ContainmentActionID { get; set; }

        public int MRBNumber { get; set; }

        public String ContainmentAction { get; set; }

        public int ResponsibilityOwnerID { get; set; }

        public int CurrentResponsibilityOwnerID { get; set; }

        public String ResponsibilityOwner { get; set; }

        public DateTime? ECD { get; set; }

        /// <summary>
        /// Tells MVC templates to treat this value as a date without a time part.
        /// </summary>
        [DataType(DataType.Date)]
        public DateTime? ImplementedDate { get; set; }

    }
}

/*
 * Records who made a revision, their comments, and when the revision was created.
 */
using System;
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class RevisionHistory
    {
        public int ID { get; set; }
        public string RevisionedBy { get; set; }
        public string Comments { get; set; }
        public DateTime RevisionCreateDate { get; set; }
    }
}

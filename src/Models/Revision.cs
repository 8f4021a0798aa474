/*
 * Pairs a record ID with a revision number.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class Revision
    {
        public int ID { get; set; }
        public  int RevisionNumber { get; set; }
    }
}

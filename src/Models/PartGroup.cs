/*
 * Pairs a part group's numeric ID with its name.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class PartGroup
    {
        public int PartGroupID { get; set; }

        public string PartGroupName { get; set; }
    }
}

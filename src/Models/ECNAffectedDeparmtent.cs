/*
 * Pairs an affected department's integer ID with its display name.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class ECNAffectedDeparmtent
    {
        public int DepartmentID { get; set; }
        public string DepartmentName { get; set; }
    }
}

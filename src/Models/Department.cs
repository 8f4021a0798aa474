/*
 * Pairs a numeric department ID with its department name.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class Department
    {
        public int DepartmentID { get; set; }

        public string DepartmentName { get; set; }
    }
}

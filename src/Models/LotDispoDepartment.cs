/*
 * Pairs a department's numeric ID with its display name.
 */
using System.Web;


namespace Fab2ApprovalSystem.Models
{
    public class LotDispoDepartment
    {
        public int DepartmentID { get; set; }

        public string DepartmentName { get; set; }
    }
}

/*
 * Links one department ID to one LTWorkRequest through its ID.
 */
namespace Fab2ApprovalSystem.Models
{
    public class LTAffectedDepartment
    {
        public int ID { get; set; }
        public int DepartmentID { get; set; }
        public int LTWorkRequestID { get; set; }
    }
}

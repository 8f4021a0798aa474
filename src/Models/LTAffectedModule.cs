/*
 * Links one module ID to one LTWorkRequest through its ID.
 */
namespace Fab2ApprovalSystem.Models
{
    public class LTAffectedModule
    {
        public int ID { get; set; }
        public int ModuleID { get; set; }
        public int LTWorkRequestID { get; set; }
    }
}

/*
 * Pairs a module's integer ID with its display name.
 */
namespace Fab2ApprovalSystem.Models
{
    public class CAModule
    {
        public int ModuleID { get; set; }
        public string ModuleName { get; set; }
    }
}

/*
 * Pairs an auditor's integer ID with the auditor's display name.
 */
namespace Fab2ApprovalSystem.Models
{
    public class Auditor
    {
        public int AuditorID { get; set; }
        public string AuditorName { get; set; }
    }
}

/*
 * Pairs an affected module's integer ID with its display name.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class ECNAffectedModule
    {
        public int ModuleID { get; set; }
        public string ModuleName { get; set; }
    }
}

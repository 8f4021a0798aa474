/*
 * Pairs a numeric module ID with its module name.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class AffectedModule
    {
        public int ModuleID { get; set; }

        public string ModuleName { get; set; }
    }
}

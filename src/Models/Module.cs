/*
 * Pairs a module's numeric ID with its name.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class Module
    {
        public int ModuleID { get; set; }

        public string ModuleName { get; set; }
    }
}

/*
 * Describes one sub-role: its ID, its category item text, the RoleID it belongs to and an Inactive
 * flag.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class SubRole
    {
        public int SubRoleID { get; set; }

        public string SubRoleCategoryItem { get; set; }

        public int RoleID { get; set; }

        public bool Inactive { get; set; }

    }
}

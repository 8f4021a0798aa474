/*
 * Holds a role's ID and name with its SubRole list, which starts empty rather than null.
 */
using System.Web;
using System.Collections.Generic;

namespace Fab2ApprovalSystem.Models
{
    public class Role
    {
        public int RoleID { get; set; }

        public string RoleName { get; set; }

        public List<SubRole> SubRoles { get; set; }

        public Role() 
        {
            SubRoles = new List<SubRole>();
        }
    }
}

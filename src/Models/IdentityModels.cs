/*
 * Defines the app's identity user type and an Entity Framework identity context that uses the
 * DefaultConnection connection string.
 */
using System.Data.Entity;
using Microsoft.AspNet.Identity.EntityFramework;

namespace Fab2ApprovalSystem.Models
{
    public class ApplicationUser : IdentityUser
    {
    }
    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        public ApplicationDbContext()
            : base("DefaultConnection")
        {
        }
    }
}

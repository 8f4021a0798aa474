// Stand-in for ASP.NET Identity's Microsoft.AspNet.Identity.EntityFramework: IdentityUser and IdentityDbContext<TUser> over EntityFramework 6.
using System.Data.Entity;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    public class IdentityUser
    {
        public string Id { get; set; }

        public string UserName { get; set; }

        public string PasswordHash { get; set; }

        public string SecurityStamp { get; set; }
    }

    public class IdentityDbContext<TUser> : DbContext
        where TUser : IdentityUser
    {
        public IdentityDbContext(string nameOrConnectionString)
            : base(nameOrConnectionString)
        {
        }

        public virtual DbSet<TUser> Users { get; set; }
    }
}

// Stand-in for ASP.NET Identity's Microsoft.AspNet.Identity.EntityFramework: IdentityUser and IdentityDbContext<TUser> over EntityFramework 6.
using System.Data.Entity;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    public class IdentityUser
    {
    }

    public class IdentityDbContext<TUser> : DbContext
        where TUser : IdentityUser
    {
        public IdentityDbContext(string nameOrConnectionString)
            : base(nameOrConnectionString)
        {
        }
    }
}

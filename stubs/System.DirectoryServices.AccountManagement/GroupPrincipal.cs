// Stands in for System.DirectoryServices.AccountManagement.GroupPrincipal: a group named by some user of the users file.
namespace System.DirectoryServices.AccountManagement
{
    public class GroupPrincipal : IDisposable
    {
        internal readonly string Name;

        private GroupPrincipal(string name)
        {
            Name = name;
        }

        // Returns null when no user of the file belongs to a group of this name.
        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            if (identityValue == null)
                return null;
            foreach (PrincipalContext.UserEntry entry in context.Users.Values)
            {
                if (entry.Groups.Contains(identityValue))
                    return new GroupPrincipal(identityValue);
            }
            return null;
        }

        // Holds no connection here; disposable as the real type is.
        public void Dispose()
        {
        }
    }
}

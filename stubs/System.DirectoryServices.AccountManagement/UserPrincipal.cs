// Stands in for System.DirectoryServices.AccountManagement.UserPrincipal: a user of the users file.
using System.Collections.Generic;

namespace System.DirectoryServices.AccountManagement
{
    public class UserPrincipal : IDisposable
    {
        private readonly HashSet<string> groups;

        private UserPrincipal(HashSet<string> groups)
        {
            this.groups = groups;
        }

        // Returns null when no user has this login id.
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            PrincipalContext.UserEntry entry;
            if (identityValue == null || !context.Users.TryGetValue(identityValue, out entry))
                return null;
            return new UserPrincipal(entry.Groups);
        }

        public bool IsMemberOf(GroupPrincipal group)
        {
            if (group == null)
                throw new ArgumentNullException("group");
            return groups.Contains(group.Name);
        }

        // Holds no connection here; disposable as the real type is.
        public void Dispose()
        {
        }
    }
}

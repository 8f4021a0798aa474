// Stands in for System.DirectoryServices.AccountManagement.PrincipalContext: binds against the users file that the ADUsersFile appSetting names.
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Security.Authentication;
using System.Web.Hosting;

namespace System.DirectoryServices.AccountManagement
{
    public class PrincipalContext : IDisposable
    {
        // Login id -> (password, groups); ids and group names compare case-insensitively, as in AD.
        internal readonly Dictionary<string, UserEntry> Users = new Dictionary<string, UserEntry>(StringComparer.OrdinalIgnoreCase);

        // Binds with the process's own credentials: any domain is accepted.
        public PrincipalContext(ContextType contextType, string name)
            : this(contextType, name, null, ContextOptions.Negotiate, null, null)
        {
        }

        // Binds with the given credentials: an unknown user or a wrong password fails, as AD refuses the bind.
        public PrincipalContext(ContextType contextType, string name, string container, ContextOptions options, string userName, string password)
        {
            Load();
            if (userName == null && password == null)
                return;
            UserEntry entry;
            if (userName == null || !Users.TryGetValue(userName, out entry) || entry.Password != password)
                throw new AuthenticationException("The user name or password is incorrect.");
        }

        // Reads lines of "loginid|password|group1,group2"; blank lines and lines starting with # are skipped.
        private void Load()
        {
            foreach (string raw in File.ReadAllLines(UsersFilePath()))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                string[] fields = line.Split('|');
                var entry = new UserEntry();
                entry.LoginID = fields[0].Trim();
                entry.Password = fields.Length > 1 ? fields[1] : "";
                entry.Groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (fields.Length > 2)
                {
                    foreach (string group in fields[2].Split(','))
                    {
                        if (group.Trim().Length > 0)
                            entry.Groups.Add(group.Trim());
                    }
                }
                Users[entry.LoginID] = entry;
            }
        }

        private static string UsersFilePath()
        {
            string path = ConfigurationManager.AppSettings["ADUsersFile"];
            if (string.IsNullOrEmpty(path))
                throw new ConfigurationErrorsException("The appSetting ADUsersFile is missing.");
            if (path.StartsWith("~") && HostingEnvironment.IsHosted)
                return HostingEnvironment.MapPath(path);
            if (path.StartsWith("~"))
                path = path.TrimStart('~', '/', '\\');
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }

        internal class UserEntry
        {
            public string LoginID;
            public string Password;
            public HashSet<string> Groups;
        }

        // Holds no connection here; disposable as the real type is.
        public void Dispose()
        {
        }
    }
}

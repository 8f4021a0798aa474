/*
 * Holds a user name and a password as two string properties.
 */
namespace Fab2ApprovalSystem.Models
{   public class CredentialsStorage
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }
}

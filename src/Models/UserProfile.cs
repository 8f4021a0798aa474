/*
 * Pairs a numeric user ID with the user's full name.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class UserProfile
    {
        public int UserId { get; set; }
        public string FullName { get; set; }
    }
}

/*
 * Pairs a user's integer ID with the user's display name.
 */
namespace Fab2ApprovalSystem.Models
{
    public class CAUserList
    {
        public int UserID { get; set; }
        public string UserName { get; set; }
    }
}

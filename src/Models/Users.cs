/*
 * Pairs an originator's numeric ID with a name.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class Users
    {
        public int OriginatorID { get; set; }

        public string Originatorname { get; set; }
    }
}

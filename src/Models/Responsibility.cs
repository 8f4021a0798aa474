/*
 * Pairs a responsibility's numeric ID with its name.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class Responsibility
    {
        public int ResponsibilityID { get; set; }

        public string ResponsibilityName { get; set; }
    }
}

/*
 * Pairs a lot's numeric ID with its lot number.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class LotWithTraveler
    {
        public int LotID { get; set; }

        public string LotNumber { get; set; }
    }
}

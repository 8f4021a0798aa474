/*
 * Declares a public class with no members, so it holds no state.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class LTLotTravlerHistory
    {
    }
}

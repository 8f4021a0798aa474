/*
 * Holds one settable lot number string.
 */
using System.Web;

namespace Fab2ApprovalSystem.Misc
{
    public class LotNoTemplate
    {
        public string LotNo { get; set; }
    }
}

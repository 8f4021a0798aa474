/*
 * Pairs a numeric product family ID with its product family text.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Fab2ApprovalSystem.Models
{
    public class ProductFamilies
    {
        public int ProductFamilyID { get; set; }

        public string ProductFamily { get; set; }
    }
}

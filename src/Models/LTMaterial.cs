/*
 * Describes one material line of an LTWorkRequest: part numbers, quantity, supplier and source.
 * PreviousMaterialID is a plain int, so a row with no previous material holds 0.
 */
using System.ComponentModel.DataAnnotations;

namespace Fab2ApprovalSystem.Models
{
    public class LTMaterial
    {
        public int ID { get; set; }

        /// <summary>
        /// Display sets the label text that LabelFor and DisplayNameFor show for this property.
        /// </summary>
        [Display(Name = "WIP Part #")]
        public string WIPPartNumber { get; set; }
        [Display(Name = "EPI Silicon Part#")]
        public string EPISiliconPartNumber { get; set; }
        public int Quantity { get; set; }
        public string Supplier { get; set; }
        public string Source { get; set; }
        
        public int LTWorkRequestID { get; set; }
        public int PreviousMaterialID { get; set; }
    }
}

/*
 * Carries a CorrectiveAction number together with its display text.
 */
namespace Fab2ApprovalSystem.Models
{
    public class CANoList
    {
        public int CANo { get; set; }
        public string CANoDisp { get; set; }
    }
}

/*
 * Pairs an acknowledgement or training group's integer ID with its name.
 */
namespace Fab2ApprovalSystem.Models
{
    public class ECNAcknowledgementTrainingBy
    {
        public int AcknowledgementTrainingByID { get; set; }
        public string AcknowledgementTrainingBy { get; set; }
    }
}

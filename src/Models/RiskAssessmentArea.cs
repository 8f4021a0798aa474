/*
 * Pairs a risk assessment area's integer ID with its display name.
 */
namespace Fab2ApprovalSystem.Models
{
    public class RiskAssessmentArea
    {
        public int RiskAssessmentAreaID { get; set; }
        public string RiskAssessmentAreaName { get; set; }
    }
}

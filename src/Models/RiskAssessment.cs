/*
 * Pairs a risk assessment's numeric ID with its name.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class RiskAssessment
    {
        public int RiskAssessmentID { get; set; }

        public string RiskAssessmentName { get; set; }
    }
}

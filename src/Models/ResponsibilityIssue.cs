/*
 * Pairs a responsibility issue's numeric ID with its text.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class ResponsibilityIssue
    {
        public int ResponsibilityIssueID { get; set; }

        public string Issue { get; set; }
    }
}

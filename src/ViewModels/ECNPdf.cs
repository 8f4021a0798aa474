using System.Collections.Generic;
using Fab2ApprovalSystem.Models;

namespace Fab2ApprovalSystem.ViewModels
{
    /// <summary>
    /// An ECN as its PDF form shows it: the header, and each linked list joined into text.
    /// </summary>
    public class ECNPdf : ECN
    {
        public string AffectedDepartments { get; set; }
        public string AffectedModules { get; set; }
        public string AffectedAreas { get; set; }
        public string AffectedTechnologies { get; set; }
        public string AffectedProductFamilies { get; set; }
        public string AcknowledgementBy { get; set; }
        public string TrainingBy { get; set; }
        public List<string> Attachments { get; set; }
        public List<ECNApprovalLog> Approvalog { get; set; }

        public ECNPdf()
        {
            Attachments = new List<string>();
            Approvalog = new List<ECNApprovalLog>();
        }
    }

    public class ECNApprovalLog : ApprovalLogHistory
    {
    }
}

using System.Collections.Generic;
using Fab2ApprovalSystem.Models;

namespace Fab2ApprovalSystem.ViewModels
{
    /// <summary>
    /// A special work request as its PDF form shows it.
    /// </summary>
    public class WorkRequestPdf
    {
        public int SWRNumber { get; set; }
        public string AffectedDepartments { get; set; }
        public string AffectedModules { get; set; }
        public List<LTMaterial> LTMaterial { get; set; }
        public List<LTHoldStep> LTHoldStep { get; set; }

        public WorkRequestPdf()
        {
            LTMaterial = new List<LTMaterial>();
            LTHoldStep = new List<LTHoldStep>();
        }
    }
}

using System.Collections.Generic;
using Fab2ApprovalSystem.Models;

namespace Fab2ApprovalSystem.ViewModels
{
    /// <summary>
    /// A special work request as its PDF form shows it: the request, and its lists (which take the
    /// names of the request's single material and hold step).
    /// </summary>
    public class WorkRequestPdf : LTWorkRequest
    {
        public string AffectedDepartments { get; set; }
        public string AffectedModules { get; set; }
        public new List<LTMaterial> LTMaterial { get; set; }
        public new List<LTHoldStep> LTHoldStep { get; set; }

        public WorkRequestPdf()
        {
            LTMaterial = new List<LTMaterial>();
            LTHoldStep = new List<LTHoldStep>();
        }
    }
}

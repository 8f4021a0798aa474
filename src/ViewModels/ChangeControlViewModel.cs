using System.Collections.Generic;
using Fab2ApprovalSystem.Models;

namespace Fab2ApprovalSystem.ViewModels
{
    /// <summary>
    /// A change control plan with the generations, logistics and processes selected for it.
    /// </summary>
    public class ChangeControlViewModel : CCChangeControl
    {
        public List<int> GenerationIDs { get; set; }
        public List<int> LogisticsIDs { get; set; }
        public List<int> ProcessIDs { get; set; }

        public ChangeControlViewModel()
        {
            GenerationIDs = new List<int>();
            LogisticsIDs = new List<int>();
            ProcessIDs = new List<int>();
        }
    }
}

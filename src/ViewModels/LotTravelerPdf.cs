using System.Collections.Generic;
using Fab2ApprovalSystem.Models;

namespace Fab2ApprovalSystem.ViewModels
{
    /// <summary>
    /// A lot traveler as its PDF form shows it: the header and the hold steps of the revision.
    /// </summary>
    public class LotTravelerPdf : LTLotTravelerHeaderViewModel
    {
        public List<LTLotTravelerHoldSteps> Tasklist { get; set; }

        public LotTravelerPdf()
        {
            Tasklist = new List<LTLotTravelerHoldSteps>();
        }
    }
}

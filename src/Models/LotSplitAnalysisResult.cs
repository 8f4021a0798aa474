using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Fab2ApprovalSystem.Models
{
    /// <summary>
    /// This is a data container for lot split result
    /// </summary>
    public class LotSplitAnalysisResult
    {
        public int ID { get; set; }

        public string ParentLotNo { get; set; }

        public string LotNo { get; set; }

        public DateTime ActionTime { get; set; }

        public string ActionType { get; set; }

        /// <summary>
        /// Null is a third state, distinct from false, that callers must handle.
        /// </summary>
        public bool? IsAffected { get; set; }
    }
}

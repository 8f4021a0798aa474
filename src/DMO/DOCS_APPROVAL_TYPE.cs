using Fab2ApprovalSystem.Misc;

namespace Fab2ApprovalSystem.DMO
{
    /// <summary>
    /// The document types that the workflow engine works out approvers for, by the numbers of
    /// GlobalVars.DocumentType. R&amp;D has no document type there.
    /// </summary>
    public static class DOCS_APPROVAL_TYPE
    {
        public const int LOT_DISPOSITION = (int)GlobalVars.DocumentType.LotDisposition;
        public const int MRB = (int)GlobalVars.DocumentType.MRB;
        public const int RANDD = 0;
        public const int ECN = (int)GlobalVars.DocumentType.ECN;
        public const int EECN = (int)GlobalVars.DocumentType.EECN;
        public const int TECN_CANCELLED_EXPIRED = (int)GlobalVars.DocumentType.TECNCancelledExpired;
        public const int LOT_TRAVELER = (int)GlobalVars.DocumentType.LotTraveler;
        public const int CORRECTIVE_ACTION = (int)GlobalVars.DocumentType.CorrectiveAction;
        public const int PARTS_REQUEST = (int)GlobalVars.DocumentType.PartsRequest;
    }
}

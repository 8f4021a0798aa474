namespace Fab2ApprovalSystem.Utilities
{
    /// <summary>
    /// What the ITAR check of a document gives: 0 denies the user the document.
    /// </summary>
    public enum eITAR
    {
        ITARNotAllowedForUser = 0,
        ITARAllowed = 1
    }
}

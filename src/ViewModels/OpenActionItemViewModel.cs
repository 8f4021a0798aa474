namespace Fab2ApprovalSystem.ViewModels
{
    /// <summary>
    /// A row of the Home list of the user's open action items.
    /// </summary>
    public class OpenActionItemViewModel
    {
    }
}

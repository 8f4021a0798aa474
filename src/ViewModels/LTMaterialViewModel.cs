using Fab2ApprovalSystem.Models;

namespace Fab2ApprovalSystem.ViewModels
{
    /// <summary>
    /// A material line of a work request as the material grid edits it.
    /// </summary>
    public class LTMaterialViewModel : LTMaterial
    {
    }
}

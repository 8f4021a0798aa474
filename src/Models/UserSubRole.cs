using System.Web;
using System.Security.Principal;
using System.ComponentModel.DataAnnotations;

namespace Fab2ApprovalSystem.Models
{
    /// <summary>
    /// user and his sub role mapping
    /// </summary>
    public class UserSubRole
    {
    }
}

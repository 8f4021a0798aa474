/*
 * Declares the WorkFlow class, which has no members.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class WorkFlow
    {
    }
}

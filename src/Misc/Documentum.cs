/*
 * Declares a public class with no members, so it carries no state.
 */
using System.Web;


namespace Fab2ApprovalSystem.Misc
{
    public class Documentum
    {
    }
}

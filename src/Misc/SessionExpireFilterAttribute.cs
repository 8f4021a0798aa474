/*
 * Stops an MVC action when the session has no UserName value, signing the user out of forms
 * authentication and answering with HTTP 401 instead of running the action.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Security;

namespace Fab2ApprovalSystem.Misc
{
    public class SessionExpireFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            HttpSessionStateBase session = filterContext.HttpContext.Session;

            // check  sessions here
            if ((session["UserName"] == null))
            {
                FormsAuthentication.SignOut();
                filterContext.Result = new HttpUnauthorizedResult();
                return;
            }
            base.OnActionExecuting(filterContext);
        }
    }
}

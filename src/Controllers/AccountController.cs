/*
 * Signs users in by checking a directory password and then looking up their record in the
 * application, and signs them out. POST Login tries the domains in turn, asks the accepting domain
 * for ITAR access and stores that flag. It then sets the forms cookie and the session values. Any
 * failed step redisplays the form with an error and sets no cookie or session value.
 */
using System.Web.Mvc;
using System.Web.Security;
using Fab2ApprovalSystem.DMO;
using Fab2ApprovalSystem.Misc;
using Fab2ApprovalSystem.Models;

namespace Fab2ApprovalSystem.Controllers
{
    /// <summary>
    /// Sign-in through Active Directory (the NA domain, then BRIRARA) for the active users of the
    /// application, and sign-out.
    /// </summary>
    public class AccountController : Controller
    {
        [AllowAnonymous]
        public ActionResult Login(string returnUrl)
        {
            ViewBag.ReturnUrl = returnUrl;
            return View();
        }

        [HttpPost]
        [AllowAnonymous]
        public ActionResult Login(LoginModel model, string returnUrl)
        {
            ViewBag.ReturnUrl = returnUrl;
            // An empty password is rejected before any directory call, and this error and any
            // binding errors both end in the redisplayed form.
            if (string.IsNullOrEmpty(model.Password))
                ModelState.AddModelError("Password", "The Password field is required.");
            if (!ModelState.IsValid)
                return View(model);

            bool hasITARAccess;
            // The ITAR check goes to the same domain that accepted the credentials, and
            // credentials that fail both domains get one generic message.
            if (Functions.NA_ADAuthenticate(model.LoginID, model.Password))
                hasITARAccess = Functions.NA_HasITARAccess(model.LoginID, model.Password);
            else if (Functions.BRIRARA_ADAuthenticate(model.LoginID, model.Password))
                hasITARAccess = Functions.BRIRARA_HasITARAccess(model.LoginID, model.Password);
            else
            {
                ModelState.AddModelError("", "The user name or password is incorrect.");
                return View(model);
            }

            var userDMO = new UserAccountDMO();
            LoginModel user = userDMO.GetUser(model.LoginID);
            // A null from GetUser stops the login even after a good directory check, before any
            // cookie or session value exists.
            if (user == null)
            {
                ModelState.AddModelError("", "You are not an active user of the Fab Approval System.");
                return View(model);
            }
            userDMO.UpdateInsertITARAccess(user.LoginID, hasITARAccess ? "1" : "0");
            bool canCreatePartsRequest = PartsRequestController.CanCreatePartsRequest(user.UserID);

            // Passing false makes a non-persistent cookie, so it is not kept across browser
            // restarts.
            FormsAuthentication.SetAuthCookie(user.LoginID, false);
            Session[GlobalVars.SESSION_USERID] = user.UserID;
            Session[GlobalVars.SESSION_USERNAME] = user.FullName;
            Session[GlobalVars.IS_ADMIN] = user.IsAdmin;
            Session[GlobalVars.OOO] = user.OOO;
            Session[GlobalVars.CAN_CREATE_PARTS_REQUEST] = canCreatePartsRequest;

            // IsLocalUrl is false for null, empty or off-site URLs, and these all go to Home/Index
            // instead.
            if (Url.IsLocalUrl(returnUrl))
                return Redirect(returnUrl);
            return RedirectToAction("Index", "Home");
        }

        public ActionResult Logout()
        {
            Session.Abandon();
            FormsAuthentication.SignOut();
            return RedirectToAction("Login");
        }
    }
}

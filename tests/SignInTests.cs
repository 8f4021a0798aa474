/*
 * Checks sign-in against the running site: an anonymous request is sent to the login page with its
 * return URL, a session lasts until logout or until its session cookie is dropped, refused
 * sign-ins show a message, and signing in refreshes the user's ITAR flag in the database. Each
 * test uses its own Site, so cookies never carry over from one test to another.
 */
using System.Linq;
using System.Net;
using Fab2ApprovalSystem.DMO;
using Xunit;

namespace Fab2ApprovalSystem.Tests
{
    public class SignInTests
    {
        [Fact]
        public void HomeWithoutSigningInIsSentToTheSignInPage()
        {
            using (var site = new Site())
            {
                var response = site.Get("/Home/Index");

                Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
                // The return URL arrives percent-encoded with lower-case hex digits, so the
                // comparison ignores case.
                Assert.StartsWith("/Account/Login?ReturnUrl=%2fHome%2fIndex", response.Headers.Location.OriginalString, System.StringComparison.OrdinalIgnoreCase);
            }
        }

        [Fact]
        public void ASignedInUserSeesTheirHomeUntilTheySignOut()
        {
            using (var site = new Site())
            {
                // The returnUrl query decides where a successful login redirects.
                var signIn = site.Post("/Account/Login?returnUrl=%2fHome%2fAllDocuments", "LoginID", "olivia", "Password", "olivia123");
                Assert.Equal("/Home/AllDocuments", signIn.Headers.Location.OriginalString);

                var home = site.Get("/Home/Index");
                Assert.Equal(HttpStatusCode.OK, home.StatusCode);
                Assert.Contains("Olivia Originator", site.Text(home));

                // The logout response itself is not checked; the redirect on the next request
                // shows the session ended.
                site.Get("/Account/Logout");
                Assert.Equal(HttpStatusCode.Redirect, site.Get("/Home/Index").StatusCode);
            }
        }

        /// <summary>
        /// Each case is answered with a 200 page carrying the message, not a redirect, and leaves
        /// the site signed out; a wrong password and an unknown login share one message, while an
        /// inactive user gets another.
        /// </summary>
        [Theory]
        [InlineData("olivia", "wrong", "The user name or password is incorrect.")]
        [InlineData("nobody", "nobody123", "The user name or password is incorrect.")]
        [InlineData("gone", "gone123", "You are not an active user")]
        [InlineData("olivia", "", "The Password field is required.")]
        [InlineData("", "olivia123", "The Login ID field is required.")]
        public void ASignInIsRefusedWithAMessage(string loginID, string password, string message)
        {
            using (var site = new Site())
            {
                var response = site.Post("/Account/Login", "LoginID", loginID, "Password", password);

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Contains(message, site.Text(response));
                Assert.Equal(HttpStatusCode.Redirect, site.Get("/Home/Index").StatusCode);
            }
        }

        [Fact]
        public void AnExpiredSessionSendsTheUserBackToSignIn()
        {
            using (var site = Site.SignedIn("olivia"))
            {
                foreach (Cookie cookie in site.Cookies.GetCookies(new System.Uri(Site.BaseUrl)).Cast<Cookie>().Where(c => c.Name == "ASP.NET_SessionId"))
                {
                    // An expired cookie is no longer sent, so the next request carries no session
                    // ID, as after the session times out.
                    cookie.Expired = true;
                }

                var response = site.Get("/Home/Index");

                Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
                Assert.StartsWith("/Account/Login", response.Headers.Location.OriginalString);
            }
        }

        [Fact]
        public void SigningInRefreshesTheUsersITARAccessFromTheDirectory()
        {
            var dmo = new UserAccountDMO();
            int adam = dmo.GetUser("adam").UserID;
            // Sets the flag off first, so a true value read afterwards can only have been written
            // by the sign-in.
            dmo.UpdateInsertITARAccess("adam", "0");
            Assert.False(dmo.GetITARAccess(adam));

            // The site is disposed at once, since only the side effect of signing in matters here.
            Site.SignedIn("adam").Dispose();

            Assert.True(dmo.GetITARAccess(adam));
        }
    }
}

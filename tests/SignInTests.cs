using System.Net;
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
                Assert.StartsWith("/Account/Login?ReturnUrl=%2fHome%2fIndex", response.Headers.Location.OriginalString, System.StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}

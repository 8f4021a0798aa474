using System;
using System.Net;
using System.Net.Http;

namespace Fab2ApprovalSystem.Tests
{
    /// <summary>
    /// Talks to the running site the way a browser does: cookies kept, redirects not followed.
    /// </summary>
    public class Site : IDisposable
    {
        public const string BaseUrl = "http://127.0.0.1:8080";
        public readonly HttpClient Client;

        public Site()
        {
            var handler = new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() };
            Client = new HttpClient(handler) { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromMinutes(3) };
        }

        public HttpResponseMessage Get(string path)
        {
            return Client.GetAsync(path).Result;
        }

        public void Dispose()
        {
            Client.Dispose();
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Script.Serialization;
using Xunit;

// The tests share one database and one site: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fab2ApprovalSystem.Tests
{
    /// <summary>
    /// Talks to the running site the way a browser does: cookies kept, redirects not followed.
    /// </summary>
    public class Site : IDisposable
    {
        public const string BaseUrl = "http://127.0.0.1:8080";
        public readonly HttpClient Client;
        public readonly CookieContainer Cookies = new CookieContainer();

        public Site()
        {
            var handler = new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = Cookies };
            Client = new HttpClient(handler) { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromMinutes(3) };
        }

        /// <summary>
        /// A site with the user signed in.
        /// </summary>
        public static Site SignedIn(string loginID)
        {
            var site = new Site();
            var response = site.Post("/Account/Login", "LoginID", loginID, "Password", loginID + "123");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            return site;
        }

        public HttpResponseMessage Get(string path)
        {
            return Client.GetAsync(path).Result;
        }

        /// <summary>
        /// Posts a form; fields are name, value, name, value...
        /// </summary>
        public HttpResponseMessage Post(string path, params object[] fields)
        {
            var form = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < fields.Length; i += 2)
            {
                form.Add(new KeyValuePair<string, string>((string)fields[i], Convert.ToString(fields[i + 1])));
            }
            return Client.PostAsync(path, new FormUrlEncodedContent(form)).Result;
        }

        public string Text(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Posts a form with one file, as a browser's file upload does.
        /// </summary>
        public HttpResponseMessage Upload(string path, string fileField, string fileName, byte[] content, params object[] fields)
        {
            var form = new MultipartFormDataContent();
            for (int i = 0; i < fields.Length; i += 2)
            {
                form.Add(new StringContent(Convert.ToString(fields[i + 1])), (string)fields[i]);
            }
            form.Add(new ByteArrayContent(content), fileField, fileName);
            return Client.PostAsync(path, form).Result;
        }

        /// <summary>
        /// The JSON answer of a GET.
        /// </summary>
        public T Json<T>(string path)
        {
            var response = Get(path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return new JavaScriptSerializer().Deserialize<T>(Text(response));
        }

        /// <summary>
        /// The rows of a grid endpoint ({Data, Total, Errors}).
        /// </summary>
        public List<Dictionary<string, object>> Rows(string path, params object[] fields)
        {
            var response = Post(path, fields);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Text(response));
            return ((IEnumerable)result["Data"]).Cast<Dictionary<string, object>>().ToList();
        }

        public void Dispose()
        {
            Client.Dispose();
        }
    }
}

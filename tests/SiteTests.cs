/*
 * Sends real HTTP requests to the running site and checks how it answers. Send builds each request
 * with optional Basic credentials, an optional method and name/value header pairs, and blocks
 * until the response arrives. The tests cover which paths demand authentication, how access points
 * are checked per user, CORS preflight replies, one-time system initialization as shown in the
 * site log, and the fixed session id handed to every request.
 */
using Milerel.DataServices.Core;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Milerel.DataServices.Tests
{
    // Requests to the started site (./backend.sh test starts it): SITE_URL is its address, SITE_LOG its output.
    public class SiteTests
    {
        /// <summary>
        /// A single client is shared by all tests. When SITE_URL is unset, requests go to port 8080
        /// on the loopback address.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("SITE_URL") ?? "http://127.0.0.1:8080/") };

        /// <summary>
        /// Credentials are sent as Base64 of "user:password" in UTF-8. headers must hold an even
        /// number of entries, name then value, or headers[i + 1] runs past the end. Reading .Result
        /// blocks the test until the response arrives.
        /// </summary>
        private static HttpResponseMessage Send(string path, string user = null, string password = null, HttpMethod method = null, params string[] headers)
        {
            var request = new HttpRequestMessage(method ?? HttpMethod.Get, path);
            if (user != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
            for (int i = 0; i < headers.Length; i += 2)
                request.Headers.Add(headers[i], headers[i + 1]);
            return Client.SendAsync(request).Result;
        }

        private static string Header(HttpResponseMessage response, string name)
        {
            // Returns the first value of the header, or null when the response lacks it.
            return response.Headers.TryGetValues(name, out var values) ? values.First() : null;
        }

        [Fact]
        public void ProtectedEntitySetNeedsTheRightPassword()
        {
            var anonymous = Send("customer.svc/Customers");
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
            Assert.StartsWith("Basic", Header(anonymous, "WWW-Authenticate"));
            Assert.Equal(HttpStatusCode.Unauthorized, Send("customer.svc/Customers", "alice", "wrong").StatusCode);
            // The upper-case ".SVC" path still gets 401, so the authentication check does not
            // depend on letter case.
            Assert.Equal(HttpStatusCode.Unauthorized, Send("customer.SVC/Customers").StatusCode);
            // Correct credentials get past authentication. The request then ends at 404, not 401.
            Assert.Equal(HttpStatusCode.NotFound, Send("customer.svc/Customers", "alice", "secret").StatusCode);
        }

        [Fact]
        public void AuthenticationRequirementFollowsTheElementsOfThePath()
        {
            // Arbitrary credentials reach 404 on Products and GetProductCount, so these paths do
            // not verify the password.
            Assert.Equal(HttpStatusCode.NotFound, Send("customer.svc/Products", "anyone", "unchecked").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send("customer.svc/GetProductCount", "anyone", "unchecked").StatusCode);
            // CustomerAddresses is anonymous, but the path goes through Customers
            Assert.Equal(HttpStatusCode.Unauthorized, Send("customer.svc/Customers('k')/Addresses", "anyone", "unchecked").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send("customer.svc/Customers('k')/Addresses", "alice", "secret").StatusCode);
            // ICSFileDownload needs no credentials as a path element of its own. The same word as
            // a key inside Customers('...') still gets 401, because that path goes through
            // Customers.
            Assert.Equal(HttpStatusCode.NotFound, Send("customer.svc/ICSFileDownload").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Send("customer.svc/Customers('ICSFileDownload')").StatusCode);
        }

        [Fact]
        public void AccessPointIsCheckedForTheUser()
        {
            Assert.Equal(HttpStatusCode.NotFound, Send("customer.svc/Customers", "alice", "secret").StatusCode);
            // A second user with a valid password but without the access point gets 403 and a
            // refusal message, not 401.
            var refused = Send("customer.svc/Customers", "bob", "secret");
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            Assert.Contains("You are not authorized to access this resource", refused.Content.ReadAsStringAsync().Result);
            // Without credentials Products answers 403, while any credentials reach 404 on the
            // same path.
            Assert.Equal(HttpStatusCode.Forbidden, Send("customer.svc/Products").StatusCode);
        }

        [Fact]
        public void CrossDomainCallsAreOpened()
        {
            // The preflight reply is 204 and echoes the listed origin, the requested method and
            // the requested header, and allows credentials.
            var preflight = Send("customer.svc/Customers", method: HttpMethod.Options, headers: new[] { "Origin", "http://client.test", "Access-Control-Request-Method", "PUT", "Access-Control-Request-Headers", "Authorization" });
            Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
            Assert.Equal("http://client.test", Header(preflight, "Access-Control-Allow-Origin"));
            Assert.Equal("PUT", Header(preflight, "Access-Control-Allow-Methods"));
            Assert.Equal("Authorization", Header(preflight, "Access-Control-Allow-Headers"));
            Assert.Equal("true", Header(preflight, "Access-Control-Allow-Credentials"));

            var get = Send("customer.svc/Customers", headers: new[] { "Origin", "http://client.test" });
            Assert.Equal("http://client.test", Header(get, "Access-Control-Allow-Origin"));

            // An origin that is not listed gets no Access-Control-Allow-Origin header at all.
            var unlisted = Send("customer.svc/Customers", method: HttpMethod.Options, headers: new[] { "Origin", "http://other.test", "Access-Control-Request-Method", "GET" });
            Assert.Null(Header(unlisted, "Access-Control-Allow-Origin"));
        }

        [Fact]
        public void FirstDataRequestInitializesTheSystemOnce()
        {
            // Two identical requests are sent, and earlier tests may already have sent more. Each
            // initialization message must still appear exactly once in the whole site log.
            Send("customer.svc/Products", "anyone", "unchecked");
            Send("customer.svc/Products", "anyone", "unchecked");

            string log = File.ReadAllText(Environment.GetEnvironmentVariable("SITE_LOG"));
            Assert.Single(Regex.Matches(log, @"Loading business assemblies\.\.\.DONE"));
            Assert.Single(Regex.Matches(log, "Starting polling from a new thread"));
            Assert.Single(Regex.Matches(log, @"FileSystemCleanup\.\.\.DONE"));
        }

        [Fact]
        public void EveryRequestSharesOneSession()
        {
            var manager = new MilerelSessionIDManager();
            // Every request gets the same fixed session id, whatever the context.
            Assert.Equal("MilerelSessionReuse", manager.CreateSessionID(null));
            // Any id validates, so no request is given a new session.
            Assert.True(manager.Validate("any id"));
        }
    }
}

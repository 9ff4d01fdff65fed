/*
 * Guards data-service requests with HTTP Basic authentication and access-point authorization in
 * the ASP.NET pipeline. At BeginRequest it first answers cross-origin headers. For data URLs it
 * then initializes the back end and asks EntityAuthenRequirementCache whether the path needs a
 * login. When a login is needed and no user is set, it validates the Basic credentials with the
 * membership provider or replies 401. At AuthorizeRequest it runs
 * AuthorizationModule.AuthorizeUser and replies 403 on refusal or error. The ICS download path
 * skips both the login requirement and the authorization check.
 */
using System;
using System.Web;
using System.Configuration;
using System.Text;
using System.Text.RegularExpressions;
using Milerel.DataServices.Common.Interfaces;
using NLog;
using Milerel.DataServices.Common.Helpers;

namespace Milerel.DataServices.Core.Authentication
{
    public class MilerelAuthModule : IHttpModule
    {
        /// <summary>
        /// Matches paths ending in ".svc/ICSFileDownload", with or without a trailing slash; it is
        /// always applied case-insensitively.
        /// </summary>
        private const string ICS_FILE_DOWNLOAD_PATH = @"\.svc/ICSFileDownload/?$";
        private MilerelMembershipProvider membershipProvider;
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public MilerelAuthModule()
        {
        }

        public void Dispose()
        {
            membershipProvider = null;
        }

        public void Init(HttpApplication context)
        {
            // This is null when the configured provider is not a MilerelMembershipProvider. A
            // Basic login attempt then throws in TryAuthenticate, and BeginRequest replies 401.
            membershipProvider = System.Web.Security.Membership.Provider as MilerelMembershipProvider;
            context.AuthenticateRequest += new EventHandler(context_AuthenticateRequest);
            context.AuthorizeRequest += new EventHandler(context_AuthorizeRequest);
            context.BeginRequest += new EventHandler(context_BeginRequest);
            
        }

        /// <summary>
        /// Acts only when the setting is exactly "true" and the Origin header equals an entry of
        /// CrossDomainAllowedOrigins, split on commas and spaces. The origin itself is echoed back,
        /// along with any requested method and headers.
        /// </summary>
        private void EnableCrossDomainAjaxCall()
        {
            if (ConfigurationManager.AppSettings["EnableCrossDomainAjaxCall"] == "true")
            {
                string origin = HttpContext.Current.Request.Headers["Origin"];
                if (string.IsNullOrEmpty(origin) || Array.IndexOf((ConfigurationManager.AppSettings["CrossDomainAllowedOrigins"] ?? "").Split(',', ' '), origin) < 0)
                    return;
                HttpContext.Current.Response.AddHeader("Access-Control-Allow-Origin", origin);

                //check for a prefight request... just stuff so return
                var method = HttpContext.Current.Request.Headers["Access-Control-Request-Method"];
                if (!String.IsNullOrEmpty(method)) HttpContext.Current.Response.AddHeader("Access-Control-Allow-Methods", method);
                var headers = HttpContext.Current.Request.Headers["Access-Control-Request-Headers"];
                if (!String.IsNullOrEmpty(headers)) HttpContext.Current.Response.AddHeader("Access-Control-Allow-Headers", headers);
                HttpContext.Current.Response.AddHeader("Access-Control-Allow-Credentials", "true");

                // A preflight OPTIONS request gets 204, and Response.End stops it here before any
                // authentication runs.
                if (HttpContext.Current.Request.HttpMethod == "OPTIONS")
                {
                    HttpContext.Current.Response.StatusCode = 204;
                    HttpContext.Current.Response.End();
                }
            }
        }

        private void context_BeginRequest(object sender, EventArgs e)
        {
            EnableCrossDomainAjaxCall();
            try
            {
                if (IsRequestForData())
                {
                    // Defaults to requiring a login, and any failure in the lookup below keeps
                    // that default.
                    bool anonymousAccessRestricted = true;

                    MilerelInitializer.Initialize();

                    try
                    {

                        if (HttpContext.Current.Request.Url.AbsolutePath.ToLower().Contains(".svc"))
                        {
                            anonymousAccessRestricted = EntityAuthenRequirementCache.Add(HttpContext.Current.Request.Url.AbsolutePath.TrimEnd(new char[] { '/' }));
                        }

                        // This check comes after the cache lookup, so it overrides whatever the
                        // lookup returned.
                        if (Regex.IsMatch(HttpContext.Current.Request.Url.AbsolutePath, ICS_FILE_DOWNLOAD_PATH, RegexOptions.IgnoreCase))
                        {
                            anonymousAccessRestricted = false; //ICS Download Url doesn't go through authentication.
                        }
                    }
                    catch (Exception ex)
                    {
                        anonymousAccessRestricted = true;
                        _logger.ErrorException("Entity Authentication failed for URL: " + HttpContext.Current.Request.Url.AbsolutePath, ex);
                    }
                    var app = sender as HttpApplication;
                    // Whatever session id the client sent is replaced in the request's cookie
                    // collection by the fixed value "MilerelSessionReuse".
                    if (HttpContext.Current.Request.Cookies["ASP.NET_SessionId"] != null)
                    {
                        HttpContext.Current.Request.Cookies.Remove("ASP.NET_SessionId");
                    }
                    HttpContext.Current.Request.Cookies.Add(new HttpCookie("ASP.NET_SessionId", "MilerelSessionReuse"));

                    // A user already set on the context, for example by forms authentication,
                    // skips the Basic check.
                    if (anonymousAccessRestricted && app.Context.User == null)
                    {
                        if (!TryAuthenticate(app))
                        {
                            //if user is not already authenticated by ASP.NET FormsAuthentication and unable to Authenticate by Basic Auth..
                            SendAuthHeader(app);
                        }
                    }
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure, including malformed credentials rethrown by TryAuthenticate,
                // ends as a 401 challenge. It is rethrown only when the sender is not an
                // HttpApplication.
                _logger.ErrorException("Exception occured in context_BeginRequest while trying to authorize the request.", ex);
                var app = sender as HttpApplication;
                if (app != null)
                {
                    try
                    {
                        SendAuthHeader(app);
                    }
                    catch (System.Threading.ThreadAbortException) { }
                }
                else
                    throw;
            }
        }

        /// <summary>
        /// Runs for every data request except the ICS download path, whether or not BeginRequest
        /// required a login.
        /// </summary>
        private void context_AuthorizeRequest(object sender, System.EventArgs e)
        {
            if (IsRequestForData())
            {
                if (!Regex.IsMatch(HttpContext.Current.Request.Url.AbsolutePath, ICS_FILE_DOWNLOAD_PATH, RegexOptions.IgnoreCase))
                {

                    HttpApplication context = null;
                    try
                    {
                        context = sender as HttpApplication;
                        // A refusal writes 403, and Response.End then aborts the thread. The abort
                        // is rethrown below so that it is not logged as an error and the response
                        // is not written twice.
                        if (!AuthorizationModule.AuthorizeUser(context))
                        {
                            context.Response.Clear();
                            context.Response.StatusCode = 403;
                            context.Response.StatusDescription = "Unauthorized";
                            context.Response.Write("Milerel authorization fails. You are not authorized to access this resource.");
                            context.Response.End();
                        }
                    }
                    catch (System.Threading.ThreadAbortException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Other exceptions, such as a failed database check, are logged and also
                        // answered with 403, so an error does not grant access.
                        _logger.ErrorException("Authorization failed with URL: " + HttpContext.Current.Request.Url.AbsolutePath, ex);

                        context = sender as HttpApplication;
                        if (context != null)
                        {
                            context.Response.Clear();
                            context.Response.StatusCode = 403;
                            context.Response.StatusDescription = "Unauthorized";
                            context.Response.Write("Milerel authorization fails. You are not authorized to access this resource.");
                            context.Response.End();
                        }
                        else
                            throw;
                    }
                }
            }
        }

        private void context_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// CompleteRequest skips the remaining pipeline events up to EndRequest, so
        /// AuthorizeRequest does not run after this 401.
        /// </summary>
        private void SendAuthHeader(HttpApplication context)
        {
            context.Response.Clear();
            context.Response.StatusCode = 401;
            context.Response.StatusDescription = "Unauthorized";
            context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Secure Area\"");
            context.Response.Write("You need to authenticate prior to accessing Milerel data.");
            context.CompleteRequest();
        }

        /// <summary>
        /// Returns true only when the Basic header decodes and the provider accepts the trimmed,
        /// lowercased user name with its password. A header without a colon, or with invalid
        /// Base64, throws. That exception is logged without the header and rethrown, so
        /// BeginRequest answers 401.
        /// </summary>
        private bool TryAuthenticate(HttpApplication context)
        {
            try
            {
                string authHeader = context.Request.Headers["Authorization"];

                if (!string.IsNullOrEmpty(authHeader) &&
                    authHeader.StartsWith("basic ", StringComparison.InvariantCultureIgnoreCase))
                {
                    string authString = Encoding.Default.GetString(Convert.FromBase64String(authHeader.Substring(6)));

                    // Splitting into at most two parts keeps colons inside the password; for
                    // example, "ann:a:b" gives user "ann" and password "a:b".
                    String[] credentials = authString.Split(new char[] { ':' }, 2);

                    var userName = credentials[0].Trim().ToLower();
                    var password = credentials[1];
                    
                    if (membershipProvider.ValidateUser(userName, password))
                    {
                        DataServiceUser userData = DataServicesUserCacheHelper.GetUserData(userName);

                        HttpContext.Current.Items["AuthUser"] = userName;
                        HttpContext.Current.Items["AuthUserData"] = password;
                        _logger.Trace(string.Format("Authenticated User Details: User:{0}, OrgId:{1}, OrgUnitId:{2}, Currency:{3}, Language:{4}", Milerel.DataServices.Common.Helpers.Utils.CurrentAuthenticatedUserFromHttpRequest, Milerel.DataServices.Common.Helpers.Utils.CurrentOrgIdOfAuthnUser, Milerel.DataServices.Common.Helpers.Utils.CurrentOrgUnitIdOfAuthnUser, userData.CurrencyCode, userData.Language));
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                _logger.Error(string.Format("TryAuthenticate failed with ERROR for authHeader: {0}", context.Request.Headers["Authorization"] == null ? "NULL" : "(hidden)"));
                throw;
            }
        }

        /// <summary>
        /// True for paths containing ".svc" that are neither the service root (with or without a
        /// trailing slash) nor end in "$metadata", all compared lowercased. For example,
        /// "/App/Data.svc/Customers" is true and "/App/Data.svc/$metadata" is false.
        /// </summary>
        private bool IsRequestForData()
        {
            return HttpContext.Current.Request.Url.AbsolutePath.ToLower().Contains(".svc") &&
                   !HttpContext.Current.Request.Url.AbsolutePath.ToLower().EndsWith("$metadata") &&
                   !HttpContext.Current.Request.Url.AbsolutePath.ToLower().EndsWith(".svc") &&
                   !HttpContext.Current.Request.Url.AbsolutePath.ToLower().EndsWith(".svc/");
        }
    }
}

/*
 * Decides whether a Basic-authenticated user may reach every element named in the current
 * data-service request. An encrypted XML file beside the binaries maps element names to
 * access-point codes. It is decrypted once, kept in the ASP.NET cache and dropped when the file
 * changes. AuthorizeUser reads the element list that EntityAuthenRequirementCache.Add stored for
 * this request, looks up each element's code and asks the database whether the user holds it. Add
 * must therefore have run earlier in the same request, which MilerelAuthModule's BeginRequest
 * handler arranges.
 */
using Milerel.DataServices.Common.Helpers;
using Milerel.DataServices.Common.Interfaces;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Xml.Linq;
using TIMSS.Common;
using TIMSS.DataAccess;

namespace Milerel.DataServices.Core.Authentication
{
    public class AuthorizationModule
    {
        private static object _syncLockGetAccessPoints = new object();
        private const string ACCESSPOINT_CACHE_KEY = "PDS_ACCESSPOINT_CACHE_KEY";

        /// <summary>
        /// The four placeholders take access-point code, user name, organization id and
        /// organization unit id, in that order, each passed through EscapeSqlLiteral first.
        /// </summary>
        private const string CHECK_ACCESS_POINT_QUERY = "SELECT dbo.udf_AuthorizeUserAccessPoint('{0}', '{1}', '{2}', '{3}')";

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns true when no access points are configured at all. Otherwise it needs a Basic
        /// Authorization header, and each element with a mapped code must pass the database check.
        /// Exceptions from that check reach the caller.
        /// </summary>
        internal static bool AuthorizeUser(HttpApplication context)
        {
            _logger.Trace("Authorizing user..");

            bool authorized = true;

            Dictionary<string, string> accessPoints = GetAccessPoints();

            if (accessPoints != null && accessPoints.Count > 0)
            {
                string authHeader = context.Request.Headers["Authorization"];

                // Substring(6) strips the six characters of "basic " before Base64 decoding. The
                // prefix test ignores case, so "Basic " and "BASIC " match too.
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("basic ", StringComparison.InvariantCultureIgnoreCase))
                {
                    string authString = Encoding.Default.GetString(Convert.FromBase64String(authHeader.Substring(6)));

                    String[] credentials = authString.Split(':');

                    // The key comes from HttpContext.Items, set by
                    // EntityAuthenRequirementCache.Add. If Add did not run for this request, the
                    // dictionary indexer throws here.
                    List<EntityAuthenRequirementCache.ReqElementDetails> elementAuthDetailsList = EntityAuthenRequirementCache.authCache[(string)HttpContext.Current.Items[EntityAuthenRequirementCache.REQUEST_CACHE_KEY]].Item2;

                    foreach (EntityAuthenRequirementCache.ReqElementDetails elementAuthDetail in elementAuthDetailsList)
                    {
                        string accPoint = GetElementAccessPoint(elementAuthDetail.ElementName);
                        _logger.Trace(string.Format("Trying to authorize user '{0}' of element '{2}' with access point code '{1}' .", credentials[0], accPoint, elementAuthDetail.ElementName));

                        // An empty code means the element has no entry in the map and is skipped.
                        // The first refused element ends the loop with authorized set to false.
                        if (!string.IsNullOrEmpty(accPoint))
                            if (!TryAuthorizeUserAccessPoints(accPoint, credentials[0]))
                            {
                                authorized = false;
                                _logger.Debug("User {0} was not authorized to this request.", credentials[0]);
                                break;
                            }
                    }
                }
                else
                {
                    // While the map is non-empty, a request without a Basic header is refused
                    // here, whatever the element's own authentication flag was. Only NULL or
                    // "(hidden)" is logged, never the header value.
                    _logger.Debug("Wrong authorization header: {0}", authHeader == null ? "NULL" : "(hidden)");
                    authorized = false;
                }
            }

            _logger.Trace("Is Authorization success: " + authorized);
            return authorized;
        }
        
        private static Dictionary<string, string> GetAccessPoints()
        {
            Dictionary<string, string> accPoints;
            // This is a double-checked lookup. The unlocked read serves the usual case. The read
            // inside the lock sees an entry that another thread inserted while this one waited, so
            // the file is parsed once.
            if (HttpContext.Current.Cache[ACCESSPOINT_CACHE_KEY] != null)
                accPoints = HttpContext.Current.Cache[ACCESSPOINT_CACHE_KEY] as Dictionary<string, string>;
            else
            {
                lock (_syncLockGetAccessPoints)
                {
                    if (HttpContext.Current.Cache[ACCESSPOINT_CACHE_KEY] != null)
                        accPoints = HttpContext.Current.Cache[ACCESSPOINT_CACHE_KEY] as Dictionary<string, string>;
                    else
                    {
                        string filepath = Path.Combine(ReflectionHelper.GetBinFolderPath(), "AccessPointAssignment.apa");
                        string contents = Encryption.Decrypt(File.ReadAllText(filepath));
                        XDocument accPointFile = XDocument.Parse(contents);
                        accPoints = new Dictionary<string, string>();
                        foreach (XElement accPoint in accPointFile.Descendants("AccessPoint"))
                        {
                            // Name becomes the key. A duplicate Name, or a missing Name or Code
                            // attribute, makes this line throw, and then nothing is cached.
                            accPoints.Add(accPoint.Attributes("Name").FirstOrDefault().Value, accPoint.Attributes("Code").FirstOrDefault().Value);
                        }

                        // The CacheDependency evicts the entry when the file changes, so the next
                        // request reloads it.
                        HttpContext.Current.Cache.Insert(ACCESSPOINT_CACHE_KEY, accPoints, new System.Web.Caching.CacheDependency(filepath));
                    }
                }
            }

            return accPoints;
        }
        
        private static string GetElementAccessPoint(string elementName)
        {
            string accessPoint = string.Empty;
            Dictionary<string, string> accPoints = GetAccessPoints();
            if (accPoints != null && accPoints.ContainsKey(elementName))
            {
                accessPoint = accPoints[elementName];
            }

            return accessPoint;
        }

        /// <summary>
        /// Returns the Boolean in the first column of the first row, or false when no row comes
        /// back. Any exception is logged with user and code and then rethrown, so the
        /// AuthorizeRequest handler answers 403.
        /// </summary>
        private static bool TryAuthorizeUserAccessPoints(string accessPointCode, string userName)
        {
            bool access = false;

            RequestSet rpc = null;
            try
            {
                string orgId = Milerel.DataServices.Common.Helpers.Utils.CurrentOrgIdOfAuthnUser;
                string orgUnitId = Milerel.DataServices.Common.Helpers.Utils.CurrentOrgUnitIdOfAuthnUser;
                string query = string.Format(CHECK_ACCESS_POINT_QUERY, EscapeSqlLiteral(accessPointCode), EscapeSqlLiteral(userName), EscapeSqlLiteral(orgId), EscapeSqlLiteral(orgUnitId));

                SimpleRequest req = new SimpleRequest("PSM_ACCESSPOINT", query, null);
                rpc = new RequestSet();

                var res = TIMSS.Global.App.GetData(req);

                var ds = res.Unpack();

                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    access = (bool)ds.Tables[0].Rows[0][0];
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(string.Format("Authorization failed at access-point verification step with username: {0} and access-point code: {1}", userName, accessPointCode), ex);
                throw;
            }
            finally
            {
                if (rpc != null)
                {
                    rpc.Clear();
                    rpc = null;
                }
            }

            return access;
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside its quoted literal; for example,
        /// O'Neil becomes O''Neil. A null passes through, and string.Format renders it as an empty
        /// string.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

    }
}

/*
 * Works out which entity sets or service operations a request path touches and whether any of them
 * demands authentication. The answer is kept in a process-wide dictionary keyed by the path's
 * element names. Add splits the path after its ".svc" part and resolves the first segment as an
 * entity set or service operation. Later segments are resolved through navigation properties and
 * associations in the reflected service metadata, and their flags are ORed. Add also stores the
 * key in HttpContext.Items so that AuthorizationModule can read the element list for the same
 * request.
 */
using Milerel.DataServices.Common.Exceptions;
using Milerel.DataServices.Common.Helpers;
using Milerel.DataServices.Common.ServiceInfoDefinition;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Services;
using System.Linq;
using System.Web;
using TIMSS;

namespace Milerel.DataServices.Core.Authentication
{
    public static class EntityAuthenRequirementCache
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        
        internal const string REQUEST_CACHE_KEY = "PDS_REQ_CACHE_KEY";
        /// <summary>
        /// Each value holds whether any element requires authentication, plus the resolved elements
        /// starting from the first URL segment.
        /// </summary>
        internal static ConcurrentDictionary<string, Tuple<bool, List<ReqElementDetails>>> authCache = new ConcurrentDictionary<string, Tuple<bool, List<ReqElementDetails>>>();
        
        private static object synclock = new object();

        /// <summary>
        /// Returns true when the request needs authentication. For example,
        /// "/App/Data.svc/Customers(1)/Orders" gives names ["Orders", "Customers"] and key
        /// "Orders/Customers", which every customer id shares. If nothing resolves, the list is
        /// empty and the result stays true.
        /// </summary>
        public static bool Add(string uri)
        {
            bool requireAuthentication = true;

            List<string> result = GetElementHierarchyFromAbsoluteUrl(uri);
            string cacheKey = string.Join("/", result);

            HttpContext.Current.Items[REQUEST_CACHE_KEY] = cacheKey;

            if (!authCache.ContainsKey(cacheKey))
            {
                // Resolution runs outside the lock, so two threads may both compute it. The locked
                // re-check keeps the first stored entry, and the later thread returns that entry's
                // flag.
                List<ReqElementDetails> elementsAuthnDetails = GetElementsAuthnDetails(uri, result);

                if (elementsAuthnDetails != null && elementsAuthnDetails.Count > 0)
                {
                    // With at least one element, the result is the OR of their flags, so one
                    // protected element protects the whole path.
                    requireAuthentication = false;
                    foreach (ReqElementDetails element in elementsAuthnDetails)
                    {
                        requireAuthentication |= element.IsAuthRequired;
                    }
                }
                
                lock (synclock)
                {
                    if (!authCache.ContainsKey(cacheKey))
                        authCache.TryAdd(cacheKey, new Tuple<bool, List<ReqElementDetails>>(requireAuthentication, elementsAuthnDetails));
                    else
                        requireAuthentication = authCache[cacheKey].Item1;
                }
            }
            else
                requireAuthentication = authCache[cacheKey].Item1;

            return requireAuthentication;
        }

        /// <summary>
        /// Walks the path from its end back to the segment after ".svc", matched
        /// case-insensitively, and returns names with the last segment first. Key predicates in
        /// parentheses are cut off. A trailing slash would give an empty name, which is why the
        /// caller trims it.
        /// </summary>
        private static List<string> GetElementHierarchyFromAbsoluteUrl(string uri)
        {
            string url = uri;
            List<string> names = new List<string>();
            while (!url.ToLower().EndsWith(".svc") && url.LastIndexOf("/") > -1)
            {
                string entityName = "";
                int pos = url.LastIndexOf("/") + 1;
                if (pos > -1)
                {
                    int extraPtPos = url.IndexOfAny("/(".ToCharArray(), pos);
                    if (extraPtPos > -1)
                        entityName = url.Substring(pos, extraPtPos - pos);
                    else
                        entityName = url.Substring(pos);
                }
                names.Add(entityName);
                // Drops the segment just read along with its slash. The loop also stops when no
                // slash is left, as for a path without ".svc".
                url = url.Substring(0, pos - 1);
            }
            return names;
        }

        /// <summary>
        /// For "/App/Data.svc/Customers", pos points at ".svc" and the last slash before it
        /// precedes "Data". The substring is therefore "Data." with the dot, and the result is
        /// "data.svc". The path must contain ".svc", or Substring throws.
        /// </summary>
        private static string GetDataServiceName()
        {
            string uri = HttpContext.Current.Request.Url.AbsolutePath;
            int pos = uri.ToLower().IndexOf(".svc");
            int servicenamePos = uri.Substring(0, pos).LastIndexOf('/');
            return uri.Substring(servicenamePos + 1, pos - servicenamePos).ToLower() + "svc";
        }

        /// <summary>
        /// Names arrive reversed, so the walk starts at the last index (the first URL segment) as
        /// an entity set. It then moves toward index 0, following each segment as a navigation
        /// property to its association's dependent entity. A missing navigation property,
        /// association or entity throws. The catch wraps every failure, those included, in a
        /// DataServiceException that names the URL. If the first segment is not an entity set, only
        /// a service operation named elementNames[0] is tried. An unmatched path returns an empty
        /// list.
        /// </summary>
        private static List<ReqElementDetails> GetElementsAuthnDetails(string uri, List<string> elementNames)
        {
            List<ReqElementDetails> results = new List<ReqElementDetails>();
            ServiceInformation serviceInformation;
            DataServiceException dsException;
            try
            {
                if (elementNames != null && elementNames.Count > 0)
                {
                    serviceInformation = ReflectionHelper.ServiceInformation(ReflectionHelper.ServiceNamespaces[GetDataServiceName()]);

                    int currentElementIndex = elementNames.Count - 1;
                    Entity entity;
                    NavigationProperty navChild;

                    entity = serviceInformation.Entities.FirstOrDefault(o => o.EntitySetName == elementNames[currentElementIndex]);

                    if (entity != null)
                    {
                        results.Add(new ReqElementDetails
                            {
                                UriElementName = elementNames[currentElementIndex],
                                IsAuthRequired = entity.IsAuthenticationRequired,
                                ElementName = elementNames[currentElementIndex]
                            });

                        while (--currentElementIndex >= 0)
                        {
                            navChild = entity.NavigationProperties.FirstOrDefault(o=>o.Name == elementNames[currentElementIndex]);

                            if (navChild != null)
                            {
                                Association assocChild = serviceInformation.Associations.FirstOrDefault(o => o.Name == navChild.AssociationName);

                                if (assocChild != null)
                                {
                                    entity = serviceInformation.Entities.FirstOrDefault(o => o.Name == assocChild.Dependent.Name);
                                    // For navigated segments, ElementName is the dependent's
                                    // entity set name rather than the segment text. Access-point
                                    // lookups therefore use entity set names throughout.
                                    if (entity != null)
                                        results.Add(new ReqElementDetails
                                        {
                                            UriElementName = elementNames[currentElementIndex],
                                            IsAuthRequired = entity.IsAuthenticationRequired,
                                            ElementName = entity.EntitySetName
                                        });
                                    else
                                    {
                                        dsException = ExceptionManager.CreateDataServiceException(string.Format("Service Entity is not found for the assocition" + navChild.AssociationName));
                                        _logger.ErrorException("Exception occured while getting Authentication element requirements list;", dsException);
                                        throw dsException;
                                    }
                                }
                                else
                                {
                                    dsException = ExceptionManager.CreateDataServiceException(string.Format("Association: " + navChild.AssociationName + " is not found for the entity: " + entity.Name));
                                    _logger.ErrorException("Exception occured while getting Authentication element requirements list;", dsException);
                                    throw dsException;
                                }
                            }
                            else
                            {
                                dsException = ExceptionManager.CreateDataServiceException(string.Format("Navigation property: " + elementNames[currentElementIndex] + " is not found for the entity: " + entity.Name));
                                _logger.ErrorException("Exception occured while getting Authentication element requirements list;", dsException);
                                throw dsException;
                            }
                        }
                    }
                    else
                    {
                        // elementNames[0] is the last URL segment; for a one-segment path it is
                        // also the first.
                        ServiceOperation serOp = serviceInformation.ServiceOperations.FirstOrDefault(o => o.Name == elementNames[0]);
                        if (serOp != null)
                        {
                            results.Add(new ReqElementDetails
                                {
                                    UriElementName = elementNames[0],
                                    IsAuthRequired = serOp.IsAuthenticationRequired,
                                    ElementName = elementNames[0]
                                });
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                dsException = ExceptionManager.CreateDataServiceException(string.Format("Unable to extract entity to check for anonymous access from URL: " + uri + ", Elements: " + string.Join("->", elementNames.ToArray())), ex);
                _logger.ErrorException("Exception occured while getting Authentication element requirements list;", dsException);
                throw dsException;
            }
            return results;
        }

        /// <summary>
        /// AuthorizationModule looks up access points by ElementName, while UriElementName keeps
        /// the segment as written in the URL.
        /// </summary>
        internal class ReqElementDetails
        {
            public string ElementName { get; set; }
            public bool IsAuthRequired { get; set; }
            public string UriElementName { get; set; }
        }


    }
}

using log4net;
using Milerel.DataServices.Common.Interfaces;
using System;
using System.Configuration;
using System.IO;
using System.Web;
using System.Xml.Linq;

namespace Milerel.DataServices.Common.Helpers
{
    /// <summary>
    /// Helpers shared by the data services: the authenticated user of the request and the Milerel settings
    /// </summary>
    public static class Utils
    {
        private const string CONFIG_FILE_NAME = "config.xml";

        public static ILog Logger { get; set; }

        /// <summary>
        /// User id that the authentication module stored for the current request, null when none
        /// </summary>
        public static string CurrentAuthenticatedUserFromHttpRequest
        {
            get
            {
                return HttpContext.Current == null ? null : HttpContext.Current.Items["AuthUser"] as string;
            }
        }

        public static string CurrentOrgIdOfAuthnUser
        {
            get
            {
                DataServiceUser user = CurrentAuthenticatedUser();
                return user == null ? null : user.DefaultOrgId;
            }
        }

        public static string CurrentOrgUnitIdOfAuthnUser
        {
            get
            {
                DataServiceUser user = CurrentAuthenticatedUser();
                return user == null ? null : user.DefaultOrgUnitId;
            }
        }

        /// <summary>
        /// Reads the attribute of the element section/key in config.xml of the application folder
        /// </summary>
        public static string GetMilerelConfigValue(string section, string key, string attribute)
        {
            string filepath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG_FILE_NAME);
            XElement element = XDocument.Load(filepath).Root.Element(section)?.Element(key);
            XAttribute value = element?.Attribute(attribute);
            if (value == null)
                throw new ConfigurationErrorsException(string.Format("{0}/{1}/@{2} is missing in {3}", section, key, attribute, filepath));
            return value.Value;
        }

        private static DataServiceUser CurrentAuthenticatedUser()
        {
            string userId = CurrentAuthenticatedUserFromHttpRequest;
            DataServiceUser user = null;
            if (userId != null)
                DataServicesUserCache.DataServiceUsers.TryGetValue(userId, out user);
            return user;
        }
    }
}

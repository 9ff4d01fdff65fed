/*
 * Loads a user's account, password and default organization from the database on first request and
 * keeps the result in the shared DataServicesUserCache, keyed by user id. GetUserData checks the
 * cache and only on a miss calls CreateUserData. CreateUserData batches the three SQL requests
 * built by the Get...Request methods into one RequestSet, unpacks the reply into a DataSet and
 * copies the columns into a new DataServiceUser. Each request's name matches the DataSet table
 * name CreateUserData reads, so the names must stay in step.
 */
using Milerel.DataServices.Common.Interfaces;
using NLog;
using System;
using System.Data;
using System.Linq;
using System.Text;
using TIMSS.DataAccess;
using TIMSS.Global;
using TIMSS.Interfaces;

namespace Milerel.DataServices.Core.Authentication
{
    /// <summary>
    /// Helper class to add user data to the DataServicesUserCache
    /// </summary>
    public static class DataServicesUserCacheHelper
    {
        /// <summary>
        /// Method to Add or Update user Details to the cache
        /// </summary>
        /// <param name="UserId"></param>
        /// <returns></returns>
        public static DataServiceUser GetUserData(string UserId)
        {
            // On a hit the stored object is returned as is, so later database changes to that user
            // are not seen through this method.
            if (!DataServicesUserCache.DataServiceUsers.TryGetValue(UserId, out DataServiceUser UserData))
            {
                // CreateUserData runs before GetOrAdd is called, so two threads missing at once
                // may both query the database. GetOrAdd keeps whichever value is stored first and
                // both callers get that one. If CreateUserData throws, nothing is added.
                UserData = DataServicesUserCache.DataServiceUsers.GetOrAdd(UserId, CreateUserData(UserId));
            }
            return UserData;
        }

        /// <summary>
        /// Method to Fetch User Data from database and create a DataServiceUser object.
        /// </summary>
        /// <param name="UserId"></param>
        /// <returns></returns>
        private static DataServiceUser CreateUserData(string UserId)
        {
            // Initialize the logger
            Logger logger = LogManager.GetCurrentClassLogger();
            logger.Trace(string.Format("Fetching user ({0}) details to add to authentication cache ", UserId));

            DataServiceUser serviceUser = new DataServiceUser(UserId);
            RequestSet reqSet = new RequestSet();
            reqSet.Add(GetUserRequest(UserId));
            reqSet.Add(GetPasswordRequest(UserId));
            reqSet.Add(GetDefaultOrgRequest(UserId));

            DataSet ds;
            try
            {
                var resultSet = App.GetData(reqSet);
                ds = resultSet.Unpack();
            }
            catch(Exception ex)
            {
                logger.Error("Error getting user data from database", ex);
                // Rethrows after logging, so database failures reach GetUserData's caller and no
                // cache entry is made.
                throw;
            }
            
            try
            {
                // Three tables are expected, one per request added above. Any other count logs a
                // warning, but a user table with zero or several rows returns the bare object
                // without one.
                if (ds != null && ds.Tables.Count == 3)
                {
                    if (ds.Tables["PSM_USER"].Rows.Count == 1)
                    {
                        // Get User Details
                        var UserRow = ds.Tables["PSM_USER"].Rows[0];
                        serviceUser.DoesExist = true;
                        serviceUser.Language = UserRow["LANGUAGE_CODE"] as string;
                        // 'as' turns DBNull into null, so a missing expiration date becomes a null
                        // DateTime? and a null flag compares unequal to "Y", giving false.
                        serviceUser.AccountExpirationDate = UserRow["ACCOUNT_EXPIRATION_DATE"] as DateTime?;
                        serviceUser.IsActive = UserRow["ACTIVE_FLAG"] as string == "Y";
                        serviceUser.IsSuperUser = UserRow["SUPER_USER_FLAG"] as string == "Y";
                        serviceUser.IsLocked = UserRow["LOCKED_FLAG"] as string == "Y";

                        // Get User Password
                        if (ds.Tables["PSM_USER_PASSWORD"].Rows.Count == 1)
                        {
                            serviceUser.PasswordBytes = ds.Tables["PSM_USER_PASSWORD"].Rows[0]["PASSWORD"] as byte[];
                        }

                        // The default-org query uses TOP 1, so this is one row when the user has
                        // any membership and zero otherwise, which leaves the org fields unset.
                        if (ds.Tables["PSM_ORGUNIT_MEMBER"].Rows.Count == 1)
                        {
                            UserRow = ds.Tables["PSM_ORGUNIT_MEMBER"].Rows[0];
                            serviceUser.DefaultOrgId = UserRow["ORG_ID"] as string;
                            serviceUser.DefaultOrgUnitId = UserRow["ORG_UNIT_ID"] as string;
                            serviceUser.CurrencyCode = UserRow["CURRENCY_CODE"] as string;
                        }    

                        return serviceUser;
                    }
                }
                else
                {
                    logger.Warn("User information is not found in database");
                }

                return serviceUser;
            }
            catch (Exception ex)
            {
                logger.Error("Error occurred while extracting details of user retrieved from database", ex);
                throw;
            }
        }

        /// <summary>
        /// Method to escape a value used inside a quoted SQL literal
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSqlValue(string value)
        {
            // Doubles each single quote so the value stays inside the quoted literal, e.g. a'b
            // becomes a''b. Null stays null, and string.Format then writes it as an empty string.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Method to create a user fetch request
        /// </summary>
        /// <param name="UserId"></param>
        /// <returns></returns>
        private static SimpleRequest GetUserRequest(string UserId)
        {
            string userQuery = string.Format("SELECT USER_ID, LANGUAGE_CODE, ACCOUNT_EXPIRATION_DATE, ACTIVE_FLAG, SUPER_USER_FLAG, LOCKED_FLAG FROM PSM_USER WHERE USER_ID ='{0}'", EscapeSqlValue(UserId));
            return new SimpleRequest("PSM_USER", userQuery);
        }

        /// <summary>
        /// Method to create a user password fetch request
        /// </summary>
        /// <param name="UserId"></param>
        /// <returns></returns>
        private static SimpleRequest GetPasswordRequest (string UserId)
        {
            string passwordQuery = string.Format("SELECT PASSWORD FROM PSM_USER_PASSWORD WHERE USER_ID ='{0}'", EscapeSqlValue(UserId));
            return new SimpleRequest("PSM_USER_PASSWORD", passwordQuery);
        }

        /// <summary>
        /// Method to create a user Default Organization fetch request
        /// </summary>
        /// <param name="UserId"></param>
        /// <returns></returns>
        private static SimpleRequest GetDefaultOrgRequest (string UserId)
        {
            System.Text.StringBuilder sqlBuilder = new System.Text.StringBuilder();
            sqlBuilder.AppendLine("SELECT TOP 1 ORG.ORG_ID, POM.ORG_UNIT_ID, ORG.CURRENCY_CODE ");
            // LEFT OUTER JOIN keeps membership rows with no matching organization. For those rows
            // ORG_ID and CURRENCY_CODE come back null, so DefaultOrgId is null even though
            // ORG_UNIT_ID is set.
            sqlBuilder.AppendLine("FROM PSM_ORGUNIT_MEMBER POM LEFT OUTER JOIN APP_ORGANIZATION ORG ON ORG.ORG_ID = POM.ORG_ID ");
            // AppendFormat adds no line break, so the trailing space keeps WHERE and ORDER BY
            // apart.
            sqlBuilder.AppendFormat("WHERE POM.USER_ID = '{0}' ", EscapeSqlValue(UserId));
            sqlBuilder.AppendLine("ORDER BY POM.DEFAULT_FLAG DESC");

            return new SimpleRequest("PSM_ORGUNIT_MEMBER", sqlBuilder.ToString());
        }
    }
}

using Milerel.DataServices.Common.Interfaces;
using System;
using TIMSS.Security;

namespace Milerel.DataServices.Core.Authentication
{
    /// <summary>
    /// Helper class to perform any computation related to DataServiceUser object
    /// </summary>
    public class DataServiceUserHelper
    {
        private DataServiceUser currentUser;

        /// <summary>
        /// Constructor to initialize the helper
        /// </summary>
        /// <param name="user"></param>
        public DataServiceUserHelper(DataServiceUser user)
        {
            this.currentUser = user;
        }

        /// <summary>
        /// Method to validate the password with the one in user object
        /// </summary>
        /// <param name="Password"></param>
        /// <returns></returns>
        public bool DoesPasswordMatch (string Password)
        {
            // The hash depends on the user id as well as the password, so the same password under
            // a different user id gives a different hash.
            var hashSum = PasswordHashsumCalculationHelper.CalculatePasswordDatabaseHashsum(null, currentUser.UserId, Password);
            // string.Equals here is ordinal and case-sensitive, so GetHexString must produce the
            // same letter case as the stored PasswordString.
            return string.Equals(currentUser.PasswordString, currentUser.GetHexString(hashSum));
        }
    }
}

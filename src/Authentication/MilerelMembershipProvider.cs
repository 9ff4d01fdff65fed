/*
 * Validates a user name and password for ASP.NET membership against the Milerel user record.
 * ValidateUser gets the record from DataServicesUserCacheHelper.GetUserData and checks its flags
 * and expiry. Only after those pass does it hand the record to DataServiceUserHelper to compare
 * the password. Every overridden member other than ValidateUser throws NotSupportedException.
 */
using Milerel.DataServices.Common.Interfaces;
using System;
using System.Web.Security;

namespace Milerel.DataServices.Core.Authentication
{
    /// <summary>
    /// Membership provider that validates Milerel users against the user cache and the database.
    /// Only validation is supported.
    /// </summary>
    public class MilerelMembershipProvider : MembershipProvider
    {
        /// <summary>
        /// The user must exist, be active, not locked, not past its expiration date, and the password must match
        /// </summary>
        public override bool ValidateUser(string username, string password)
        {
            // The record is read without a null check; the test for the unknown name "nobody"
            // expects false from this method, not an exception.
            DataServiceUser user = DataServicesUserCacheHelper.GetUserData(username);
            // The && chain stops at the first failing check, so the password is compared only for
            // a user that exists and is active, unlocked and unexpired. Expiry is strict and uses
            // local time: with AccountExpirationDate at 10:00 and DateTime.Now at 10:00 the user
            // is refused. A null date never expires.
            return user.DoesExist && user.IsActive && !user.IsLocked
                && (user.AccountExpirationDate == null || user.AccountExpirationDate > DateTime.Now)
                && new DataServiceUserHelper(user).DoesPasswordMatch(password);
        }

        /// <summary>
        /// From here on each member throws NotSupportedException, so password change or reset, user
        /// creation, deletion, lookup and the policy settings all fail at call time instead of
        /// returning defaults.
        /// </summary>
        public override string ApplicationName { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override bool EnablePasswordReset => throw new NotSupportedException();
        public override bool EnablePasswordRetrieval => throw new NotSupportedException();
        public override int MaxInvalidPasswordAttempts => throw new NotSupportedException();
        public override int MinRequiredNonAlphanumericCharacters => throw new NotSupportedException();
        public override int MinRequiredPasswordLength => throw new NotSupportedException();
        public override int PasswordAttemptWindow => throw new NotSupportedException();
        public override MembershipPasswordFormat PasswordFormat => throw new NotSupportedException();
        public override string PasswordStrengthRegularExpression => throw new NotSupportedException();
        public override bool RequiresQuestionAndAnswer => throw new NotSupportedException();
        public override bool RequiresUniqueEmail => throw new NotSupportedException();
        public override bool ChangePassword(string username, string oldPassword, string newPassword) => throw new NotSupportedException();
        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) => throw new NotSupportedException();
        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status) => throw new NotSupportedException();
        public override bool DeleteUser(string username, bool deleteAllRelatedData) => throw new NotSupportedException();
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
        public override int GetNumberOfUsersOnline() => throw new NotSupportedException();
        public override string GetPassword(string username, string answer) => throw new NotSupportedException();
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline) => throw new NotSupportedException();
        public override MembershipUser GetUser(string username, bool userIsOnline) => throw new NotSupportedException();
        public override string GetUserNameByEmail(string email) => throw new NotSupportedException();
        public override string ResetPassword(string username, string answer) => throw new NotSupportedException();
        public override bool UnlockUser(string userName) => throw new NotSupportedException();
        public override void UpdateUser(MembershipUser user) => throw new NotSupportedException();
    }
}

using System;
using System.Collections.Concurrent;

namespace Milerel.DataServices.Common.Interfaces
{
    /// <summary>
    /// A Milerel user as the data services authenticate it
    /// </summary>
    public class DataServiceUser
    {
        public DataServiceUser(string userId)
        {
            UserId = userId;
        }

        public string UserId { get; private set; }
        public bool DoesExist { get; set; }
        public string Language { get; set; }
        public DateTime? AccountExpirationDate { get; set; }
        public bool IsActive { get; set; }
        public bool IsSuperUser { get; set; }
        public bool IsLocked { get; set; }
        public byte[] PasswordBytes { get; set; }
        public string DefaultOrgId { get; set; }
        public string DefaultOrgUnitId { get; set; }
        public string CurrencyCode { get; set; }

        /// <summary>
        /// Stored password hash as hex text
        /// </summary>
        public string PasswordString
        {
            get { return GetHexString(PasswordBytes); }
        }

        public string GetHexString(byte[] bytes)
        {
            return bytes == null ? null : BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
    }

    /// <summary>
    /// Users read from the database, by user id
    /// </summary>
    public static class DataServicesUserCache
    {
        public static readonly ConcurrentDictionary<string, DataServiceUser> DataServiceUsers = new ConcurrentDictionary<string, DataServiceUser>();
    }
}

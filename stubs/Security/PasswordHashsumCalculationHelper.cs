// Stand-in for the TIMSS API (the maker's, not available here): the hash of a password as the database stores it.
// The stand-in stores SHA-256 of the UTF-8 text user id + password (stubs/db uses PostgreSQL's sha256() alike).
using System.Security.Cryptography;
using System.Text;

namespace TIMSS.Security
{
    public static class PasswordHashsumCalculationHelper
    {
        public static byte[] CalculatePasswordDatabaseHashsum(object context, string userId, string password)
        {
            using (var sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(Encoding.UTF8.GetBytes(userId + password));
            }
        }
    }
}

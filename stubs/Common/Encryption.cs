// Stand-in for the TIMSS API (the maker's, not available here): decryption of its encrypted files.
// AES-256-CBC over Base64 text with the stand-in's own key and IV; README.md gives the openssl line that writes such a file.
using System;
using System.Security.Cryptography;
using System.Text;

namespace TIMSS.Common
{
    public static class Encryption
    {
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("MilerelStandInAccessPointKey0001");
        private static readonly byte[] IV = Encoding.ASCII.GetBytes("StandInAccessPt1");

        public static string Decrypt(string text)
        {
            byte[] cipher = Convert.FromBase64String(text.Trim());
            using (var aes = Aes.Create())
            using (var decryptor = aes.CreateDecryptor(Key, IV))
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
    }
}

// Stand-in for Paytm's checksum utility (outside code that no package registry here serves).
// It signs a request body with the merchant key: base64 HMAC-SHA256 of the UTF-8 body.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Paytm
{
    public static class Checksum
    {
        public static string generateSignature(string body, string key)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key ?? "")))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(body ?? "")));
            }
        }
    }
}

// Stands in for the JSON Web Token handling of Microsoft's identity libraries: HS256 tokens only.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Microsoft.IdentityModel.Protocols
{
    /// <summary>
    /// Signs and reads JSON Web Tokens with HMAC-SHA256.
    /// </summary>
    internal static class Jwt
    {
        private const string Header = "{\"alg\":\"HS256\",\"typ\":\"JWT\"}";

        public static string Encode(IDictionary<string, object> payload, string secret)
        {
            var body = ToBase64Url(Encoding.UTF8.GetBytes(Header)) + "." + ToBase64Url(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload)));
            return body + "." + ToBase64Url(Sign(body, secret));
        }

        /// <summary>
        /// The token's payload; throws when the signature does not match the secret.
        /// </summary>
        public static Dictionary<string, object> Decode(string token, string secret)
        {
            var parts = token.Split('.');
            var expected = Sign(parts[0] + "." + parts[1], secret);
            var actual = FromBase64Url(parts[2]);
            var difference = expected.Length ^ actual.Length;
            for (var i = 0; i < expected.Length && i < actual.Length; i++)
            {
                difference |= expected[i] ^ actual[i];
            }

            if (difference != 0)
            {
                throw new CryptographicException("The token signature is not valid.");
            }

            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
        }

        private static byte[] Sign(string body, string secret)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                return hmac.ComputeHash(Encoding.ASCII.GetBytes(body));
            }
        }

        private static string ToBase64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] FromBase64Url(string text)
        {
            text = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4));
        }
    }
}

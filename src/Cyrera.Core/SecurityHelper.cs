/*
 * Hashes text as UTF-8 with MD5 and returns the 32-character lowercase hex digest. Null is hashed
 * as the empty string.
 */
using System.Security.Cryptography;
using System.Text;

namespace Cyrera.Core
{
    public class SecurityHelper
    {
        /// <summary>
        /// UTF-8 文本的32位小写MD5
        /// </summary>
        public static string MD5Encrypt32(string text)
        {
            using (var md5 = MD5.Create())
            {
                var sb = new StringBuilder();
                foreach (var b in md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}

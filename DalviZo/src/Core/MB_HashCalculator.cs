/*
 * Turns a string into its MD5 digest, written as 32 lowercase hex characters. The text is encoded
 * as UTF-8 before hashing. Null or empty input returns an empty string rather than the hash of
 * zero bytes.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DalviZo.Core
{
    public class MB_HashCalculator
    {
        /// <summary>
        /// 文字列の MD5 ハッシュを小文字16進で返す。null / Empty は空文字列。
        /// </summary>
        public static string ComputeHash(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            using (var md5 = MD5.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(input);
                byte[] hash = md5.ComputeHash(bytes);
                var result = new StringBuilder();
                // Each hash byte becomes exactly two hex digits, so the 16-byte digest gives 32
                // characters.
                for (int i = 0; i < hash.Length; i++)
                    result.Append(hash[i].ToString("x2"));
                return result.ToString();
            }
        }
    }
}

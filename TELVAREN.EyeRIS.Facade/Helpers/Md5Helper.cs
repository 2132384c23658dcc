using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace TELVAREN.EyeRIS.Facade.Helpers
{
    /// <summary>
    /// Provides static helper methods for md5 hashes
    /// </summary>
    public class Md5Helper
    {
        /// <summary>
        /// Calculates a md5 hash of a string
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string GetMd5Hash (string input)
        {
            // A null input throws from Encoding.UTF8.GetBytes. Hashing the UTF-8 bytes makes the
            // same text give the same hash on any platform.
            MD5 md5Hash = MD5.Create();

            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hash.ComputeHash (Encoding.UTF8.GetBytes (input));

            // Create a new Stringbuilder to collect the bytes and create a string.
            StringBuilder sBuilder = new StringBuilder ();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" writes two lowercase hex digits per byte, padding with a zero, so byte 10
                // becomes "0a" and the 16-byte hash gives 32 characters.
                sBuilder.Append (data[i].ToString ("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString ();
        }
    }
}

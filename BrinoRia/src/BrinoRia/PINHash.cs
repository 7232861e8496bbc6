using System;
using System.Security.Cryptography;
using System.Text;

namespace BrinoRia
{
    /// <summary>
    /// Class for hashing PIN
    /// </summary>
    public static class PINHash
    {
        /// <summary>
		/// Hashes PIN
		/// </summary>
		/// <param name="pass">PIN to hash</param>
        /// <returns>
        /// hashed PIN
        /// </returns>
        public static string Hash(string pass)
        {
            // Compute the hash value of the PIN. 
            string hashedPIN = Convert.ToHexString(
                SHA256.Create().
                ComputeHash(Encoding.UTF8.GetBytes(pass)));
            // Return the hash value.
            return hashedPIN;
        }
    }
}

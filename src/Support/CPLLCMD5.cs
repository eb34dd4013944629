using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
    public static class CPLLCMD5
    {
        /// <summary>The MD5 of the bytes as hex digits.</summary>
        public static string computeHex(byte[] bytes, bool upper)
        {
            string hex = Convert.ToHexString(MD5.HashData(bytes));
            return upper ? hex : hex.ToLowerInvariant();
        }
    }
}

/*
 * Builds a key of KeyChars characters, each drawn with a cryptographic random number generator
 * from KeyLetters followed by KeyNumbers.
 */
using System;
using System.Security.Cryptography;

namespace pelreRex
{
    /// <summary>
    /// Random keys of KeyChars characters drawn from KeyLetters and KeyNumbers.
    /// </summary>
    public class KeyGenerator
    {
        public string KeyLetters { get; set; }
        public string KeyNumbers { get; set; }
        public int KeyChars { get; set; }

        public string GeneratenNumeric()
        {
            string chars = KeyLetters + KeyNumbers;
            char[] key = new char[KeyChars];
            byte[] random = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                for (int i = 0; i < KeyChars; i++)
                {
                    rng.GetBytes(random);
                    // Four random bytes, read as an unsigned number, pick an index modulo the
                    // alphabet size: with 36 characters, 100 gives 28. An empty alphabet throws
                    // DivideByZeroException here.
                    key[i] = chars[(int)(BitConverter.ToUInt32(random, 0) % (uint)chars.Length)];
                }
            }
            return new string(key);
        }
    }
}

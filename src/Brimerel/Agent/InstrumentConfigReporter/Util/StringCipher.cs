using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Brimerel.Agent.InstrumentConfigReporter.Util
{
    /// <summary>
    /// A Class to encrypt a string using AES 256 encryption
    /// </summary>
    public static class StringCipher
    {
        // This constant is used to determine the keysize of the encryption algorithm in bits.
        // We divide this by 8 within the code below to get the equivalent number of bytes.
        private const int Keysize = 256;

        // This constant determines the number of iterations for the password bytes generation function.
        private const int DerivationIterations = 8;

        /// <summary>
        /// A Method to encrypt a string using AES 256 encryption with the given pass phrase
        /// </summary>
        /// <param name="plainTextToEncrypt"></param>
        /// <param name="passPhrase"></param>
        /// <returns></returns>
        public static string Encrypt(string plainTextToEncrypt, string passPhrase)
        {
            byte[] keyBytes;
            // A fresh salt and IV are used on every call, so equal inputs give different output.
            byte[] randomBytes = Generate256BitsOfRandomEntropy();
            byte[] initialVectorBytes = Generate256BitsOfRandomEntropy();
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainTextToEncrypt);
            // The key is derived with PBKDF2 from the passphrase and salt; Decrypt must use the
            // same iteration count to get the same key.
            using (var password = new Rfc2898DeriveBytes(passPhrase, randomBytes, DerivationIterations))
            {
                keyBytes = password.GetBytes(Keysize / 8);

                using (var symmetricKey = new RijndaelManaged())
                {
                    // A 256-bit block is a Rijndael setting and needs the 32-byte IV generated
                    // above. Decrypt must set the same block size.
                    symmetricKey.BlockSize = Keysize;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;

                    using (ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initialVectorBytes))
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                cryptoStream.FlushFinalBlock();
                                
                                // Layout is 32-byte salt, then 32-byte IV, then ciphertext. For
                                // example, 5 plaintext bytes pad to one 32-byte block, giving 96
                                // bytes and 128 Base64 characters.
                                byte[] cipherTextBytes = randomBytes.Concat(initialVectorBytes).ToArray().Concat(memoryStream.ToArray()).ToArray();
                                memoryStream.Close();
                                cryptoStream.Close();
                                
                                return Convert.ToBase64String(cipherTextBytes);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A Method to decrypt a string using AES 256 encryption with the given pass phrase
        /// </summary>
        /// <param name="encryptedString"></param>
        /// <param name="passPhrase"></param>
        /// <returns></returns>
        public static string Decrypt(string encryptedString, string passPhrase)
        {
            byte[] keyBytes;
            // Expects the layout Encrypt writes: bytes 0–31 salt, 32–63 IV, the rest ciphertext.
            // Malformed Base64 throws FormatException.
            byte[] cipherTextBytes = Convert.FromBase64String(encryptedString);
            byte[] randomBytes = cipherTextBytes.Take(Keysize / 8).ToArray();
            byte[] initialVectorBytes = cipherTextBytes.Skip(Keysize / 8).Take(Keysize / 8).ToArray();
            byte[] cipherTextBytesArray = cipherTextBytes.Skip((Keysize / 8) * 2).Take(cipherTextBytes.Length - ((Keysize / 8) * 2)).ToArray();

            using (var password = new Rfc2898DeriveBytes(passPhrase, randomBytes, DerivationIterations))
            {
                keyBytes = password.GetBytes(Keysize / 8);

                using (var symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.BlockSize = Keysize;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;

                    using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initialVectorBytes))
                    {
                        using (MemoryStream memoryStream = new MemoryStream(cipherTextBytesArray))
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                // Padded ciphertext is never shorter than its plaintext, so this
                                // buffer is large enough.
                                byte[] plainTextBytes = new byte[cipherTextBytesArray.Length];
                                int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                                memoryStream.Close();
                                cryptoStream.Close();

                                // Only the bytes actually decrypted are decoded; the rest of the
                                // buffer is dropped.
                                return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A Generator to generate 256bits of random bytes
        /// </summary>
        /// <returns></returns>
        private static byte[] Generate256BitsOfRandomEntropy()
        {
            // Serves both salt and IV; 32 bytes equals Keysize / 8.
            var randomBytes = new byte[32]; // 32 Bytes will give us 256 bits.
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                // Fill the array with cryptographically secure random bytes.
                rngCsp.GetBytes(randomBytes);
            }

            return randomBytes;
        }
    }
}

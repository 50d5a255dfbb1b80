using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DesktopSoftToken
{
    /// <summary>
    /// Encrypts token seeds under a password, derives the keys, and computes six-digit codes. Only
    /// the V5 path works in FIPS mode, because the legacy path needs RC2 and RijndaelManaged.
    /// </summary>
    static class Crypto
    {
        /// <summary>
        /// The iteration counts feed key derivation. Changing either one makes every seed already
        /// stored in that format impossible to decrypt.
        /// </summary>
        private const int PBKDF2_ITERATION_COUNT = 1000;
        private const int PBKDF2_ITERATION_COUNT_V5 = 1249;
        private const int SALT_SIZE = 32;
        /// <summary>
        /// 16 bytes, matching the 128-bit AES block that CBC needs for its IV.
        /// </summary>
        private const int IV_SIZE = 16;
        private const int BLOCK_SIZE = 128;
        private const int CHECK_BITS = 8;

        private static RandomNumberGenerator RandomNumberGenerator;
        private static SymmetricAlgorithm KeyEncryptorAlgo;
        private static SymmetricAlgorithm TokenEncryptorAlgo, TokenEncryptorAlgoV5;
        private static Boolean Fips
        {
            get
            {
                return Util.GetFipsMode();
            }
        }

        
        /// <summary>
        /// In FIPS mode KeyEncryptorAlgo and TokenEncryptorAlgo stay null. That is why every legacy
        /// entry point checks Fips before using them.
        /// </summary>
        static Crypto()
        {            
            RandomNumberGenerator = new RNGCryptoServiceProvider();

            // Create V2-V4 crypto engine. V5 uses more secure encryption
            // standard which is not available via crypo provider like
            // RijndaelManaged.
            TokenEncryptorAlgoV5 = new AesCryptoServiceProvider
            {
                Padding = PaddingMode.PKCS7,
                BlockSize = BLOCK_SIZE,
                FeedbackSize = BLOCK_SIZE,
                Mode = CipherMode.CBC
            };

            // RC2 cannot be used in FIPS mode
            KeyEncryptorAlgo = Fips ? null : new RC2CryptoServiceProvider();

            // RijndaelManaged (= AES with extra key length) cannot be used in FIPS mode
            TokenEncryptorAlgo = Fips ? null : new RijndaelManaged
            {
                Padding = PaddingMode.None,
                BlockSize = BLOCK_SIZE,
                FeedbackSize = BLOCK_SIZE,
                Mode = CipherMode.CBC
            };
            
        }

        /// <summary>
        /// Encrypts a token seed provided a password. 
        /// The CBC initial vector and salt set for the encryption is also re-used
        /// to derive the AES key from the password.
        /// </summary>
        /// <param name="tokenSeed">An 160-bit token seed</param>
        /// <param name="password">The password to encrypt with</param>
        /// <param name="salt">A 128-bit salt</param>
        /// <param name="IV">An initial vector</param>
        /// <returns>
        /// The encrypted token seed.
        /// </returns>
        internal static byte[] encryptTokenKey(byte[] tokenSeed, String password, ref byte[] salt, ref byte[] IV, Boolean bV5)
        {
            // The legacy format under FIPS gives null rather than an exception, so callers must
            // handle a null result.
            if (Fips && !bV5) return null;

            // Encryptor algorithm for encrypting the key
            byte[] aesKey = getAESKey(password, ref salt, ref IV, bV5);
            
            // Can't use crypto transforms with .NET 2.0
            ICryptoTransform keyEnc = bV5 ? TokenEncryptorAlgoV5.CreateEncryptor(aesKey, IV) : TokenEncryptorAlgo.CreateEncryptor(aesKey, IV);

            //Token Seed is Always 160-bits, Create a new array of data of length = multiple of 16 bytes = 128-bits (the block size)
            int ivLength = BLOCK_SIZE / 8;
            // The plaintext is padded to a block multiple with at least 3 spare bytes. For a
            // 20-byte seed: (20+2)/16*16+16 = 32 bytes. The legacy cipher uses PaddingMode.None,
            // so this length must stay a multiple of 16. V5's PKCS7 adds one more block, giving 48
            // bytes of ciphertext.
            byte[] data = new byte[(tokenSeed.Length + 2) / ivLength * ivLength + ivLength];
            byte[] addition = new byte[data.Length - tokenSeed.Length];
            Array.Copy(tokenSeed, data, tokenSeed.Length);
            RandomNumberGenerator.GetBytes(addition); //The padding to even the 16 byte bounds gets filled with random values.
            Array.Copy(addition, 0, data, tokenSeed.Length, addition.Length);
            // decryptTokenKey reads a non-zero last byte as a wrong password.
            data[data.Length - 1] = 0;  //!This byte needs to be 0 when decrypted, otherwise decryption fails!
                   
            using (MemoryStream ms = new MemoryStream())
            {
                // Disposing the CryptoStream writes the final block, including the PKCS7 padding
                // for V5. The MemoryStream must only be read after this inner using ends.
                using (CryptoStream cs = new CryptoStream(ms, keyEnc, CryptoStreamMode.Write))
                {
                    cs.Write(data, 0, data.Length);
                }

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Decrypts a 160-bit key
        /// </summary>
        /// <param name="encTokenSeed">The encrypted token seed</param>
        /// <param name="password">The password for decrypting the token seed</param>
        /// <param name="salt">The salt used to encrypt the token seed</param>
        /// <param name="IV">The initial vector used to encrypt the token seed</param>
        /// <returns></returns>
        internal static byte[] decryptTokenKey(byte[] encTokenSeed, String password, byte[] salt, byte[] IV, Boolean bV5)
        {
            if (Fips && !bV5) return null;

            // Can't use crypto primitive transforms with .NET 2.0 so use a memory stream instead
            byte[] aesKey = getAESKey(password, salt, IV, bV5);
            // The seed is always 20 bytes (160 bits). The decrypted data must be at least this
            // long, or Array.Copy throws.
            byte[] tokenSeed = new byte[20];
            ICryptoTransform transformer = bV5 ? TokenEncryptorAlgoV5.CreateDecryptor(aesKey, IV) : TokenEncryptorAlgo.CreateDecryptor(aesKey, IV);
            // Decrypt token seed
            using (MemoryStream ms = new MemoryStream(encTokenSeed))
            using (CryptoStream cd = new CryptoStream(ms, transformer, CryptoStreamMode.Read))
            using (MemoryStream msOut = new MemoryStream())
            {
                // For V5, a wrong key usually fails here with a CryptographicException on bad
                // padding, before the zero-byte check runs.
                Util.CopyStream(cd, msOut);
                byte[] decrypted = msOut.ToArray();

                // Check that the decryption worked properly
                if (decrypted[decrypted.Length - 1] != 0)
                    throw new CryptographicException("Invalid password");

                Array.Copy(decrypted, tokenSeed, 20);
                
            }
            return tokenSeed;
            
        }

        /// <summary>
        /// Creates an AES key to encrypt or decrypt with., 
        /// Useful for Encryption, or for Password Authentication with hardware token.
        /// </summary>
        /// <param name="password">The password used to generate the AES key</param>
        /// <param name="salt">The salt used to generate the AES key</param>
        /// <param name="IV">The initial vector used to generate the AES key</param>
        /// <returns>
        /// The AES key
        /// <c>null</c> if the salt or IV hasn't been set yet
        /// </returns>
        private static byte[] getAESKey(String password, byte[] salt, byte[] IV, Boolean bV5)
        {
            // Returns null instead of generating values, so decryption never invents a salt or IV.
            if (salt == null || IV == null) return null;
            return getAESKey(password, ref salt, ref IV, bV5);
        }

        /// <summary>
        /// Creates an AES key to encrypt or decrypt with., 
        /// Useful for Encryption, or for Password Authentication with hardware token.
        /// Unlike getAESKey, this will generate the salt and IV as needed.
        /// </summary>
        /// <param name="password">The password used to generate the AES key</param>
        /// <param name="salt">The salt used to generate the AES key</param>
        /// <param name="IV">The initial vector used to generate the AES key</param>
        /// <returns>
        /// The AES key
        /// </returns>
        private static byte[] getAESKey(String password, ref byte[] salt, ref byte[] IV, Boolean bV5)
        {
            // Throws, whereas the public callers return null for the same condition.
            if (Fips && !bV5) throw new InvalidOperationException("FIPS incompatible operation");
            // A missing salt or IV is created here and handed back through ref. The caller must
            // store both, because the key cannot be derived again without them.
            if (salt == null)
            {
                salt = new byte[SALT_SIZE];
                RandomNumberGenerator.GetBytes(salt);
            }
            if (IV == null)
            {
                IV = new byte[IV_SIZE];
                RandomNumberGenerator.GetBytes(IV);
            }
            
            // Salt and iteration count must match the values used at encryption. V5 and legacy use
            // different counts.
            var pdKeyGen = new Rfc2898DeriveBytes(password, salt, bV5 ? PBKDF2_ITERATION_COUNT_V5 : PBKDF2_ITERATION_COUNT);

            if (bV5)
            {
                //Returning rounded block size, as both 128 and 256 are legal in AES.
                var keySize = TokenEncryptorAlgoV5.LegalKeySizes.Min(x => x.MinSize);
                // AES legal sizes start at 128 bits, so this takes 16 bytes and gives AES-128.
                byte[] key = pdKeyGen.GetBytes(keySize / 8);


                return key;
            }

            // Legacy key derivation: PBKDF2 gives an RC2 key of KeySize/8 bytes. The password's
            // UTF-8 bytes are then RC2-encrypted under that key and the IV. The resulting
            // ciphertext becomes the Rijndael key.
            ICryptoTransform keyEnc = KeyEncryptorAlgo.CreateEncryptor(pdKeyGen.GetBytes(KeyEncryptorAlgo.KeySize / 8), IV);
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, keyEnc, CryptoStreamMode.Write))
                {
                    byte[] passwordData = UTF8Encoding.UTF8.GetBytes(password);
                    cs.Write(passwordData, 0, passwordData.Length);
                }

                // Rijndael takes 16, 24 or 32 bytes: a password under 8 bytes gives 8 (padded here with zeros), one of
                // 32 bytes or more gives 40 or more (the last 32 are kept, which depend on all of the password).
                byte[] key = ms.ToArray();
                // With RC2's 8-byte blocks, an empty password gives 8 bytes, padded to 16. A
                // 10-byte password gives 16, and a 20-byte one gives 24, both kept as they are.
                return key.Length < 16 ? key.Concat(new byte[8]).ToArray() : key.Skip(Math.Max(0, key.Length - 32)).ToArray();
            }
        }

        /// <summary>
        /// Generates a OTP using HMAC OTP but using SHA-1 instead of SHA-512
        /// </summary>
        /// <param name="key">The seed to use for creating an OTP</param>
        /// <param name="counter">The counter to use to generate an OTP</param>
        /// <returns>A 6 digit OTP</returns>
        public static String GenOTP(byte[] key, uint counter)
        {
            // HOTP-style code. Only the 32 bits of the uint counter are used.
            HMACSHA1 hmac = new HMACSHA1(key);
            // The 8-byte challenge is a big-endian counter. Bytes 0 to 3 always stay zero, so
            // counter 1 becomes 00 00 00 00 00 00 00 01.
            byte[] challenge = new byte[8];                   
                   
                    challenge[7] = (byte)(counter & 0xff);
                    counter >>= 8;
                    challenge[6] = (byte)(counter & 0xff);
                    counter >>= 8;
                    challenge[5] = (byte)(counter & 0xff);
                    counter >>= 8;
                    challenge[4] = (byte)(counter & 0xff);

            //compute the HMAC-SHA1 hash.
            byte[] hash = hmac.ComputeHash(challenge);

            //get the last 4 bytes of the hash (techniquely the last digit determines which byte to start from)
            //take the last 4 bytes, this function limites its range to 16 digits in decimal)
            int offset = hash[19] & 0xf;

            //Reduce the hash to a value from 0 - 2^32 (this step needs to happen seperately, as state to the computer what values are being computed where)
            //cut off the mostsignificant byte (it becomes 0x7xxx, so the 7 is removed)
                int truncatedHash = hash[offset] & 0x7f;
                
            //next multiply the truncated hash value by 2^8, or 256.
                truncatedHash <<= 8;
                // offset is at most 15, so offset+3 is at most 18, still inside the 20-byte SHA-1
                // hash. Masking the first byte with 0x7f keeps the int non-negative, so the
                // modulus below is 0 to 999999. Bytes 80 00 00 01 give 1, which becomes "000001".
                truncatedHash += hash[offset + 1];
                
            //next multiply the truncated hash value by 2^16
                truncatedHash <<= 8;
                truncatedHash += hash[offset + 2];
                
            //next multiply the truncated hash value by 2^24, or 16777216
                truncatedHash <<= 8;
                truncatedHash += hash[offset + 3];
                
            //Get a 6 digit value, by taking the modulus by 1000000.
            string otp = (truncatedHash % 1000000).ToString("D6");

            // "D6" zero-pads, so the result is always exactly 6 characters.
            return otp;
        }

        /// <summary>
        /// Same truncation as GenOTP, but the caller's challenge bytes are hashed as given.
        /// </summary>
        public static String GenResponse(byte[] key, byte[] challenge)
        {
            HMACSHA1 hmac = new HMACSHA1(key);
                    
            //compute the HMAC-SHA1 hash.
            byte[] hash = hmac.ComputeHash(challenge);
            hmac.Dispose();

            //get the last 4 bytes of the hash (techniquely the last digit determines which byte to start from)
            //take the last 4 bytes, this function limites its range to 16 digits in decimal)
            int offset = hash[19] & 0xf;

            //Reduce the hash to a value from 0 - 2^32 (this step needs to happen seperately, as state to the computer what values are being computed where)
            //cut off the mostsignificant byte (it becomes 0x7xxx, so the 7 is removed)
                int truncatedHash = hash[offset] & 0x7f;
                
            //next multiply the truncated hash value by 2^8, or 256.
                truncatedHash <<= 8;
                truncatedHash += hash[offset + 1];
                
            //next multiply the truncated hash value by 2^16
                truncatedHash <<= 8;
                truncatedHash += hash[offset + 2];
                
            //next multiply the truncated hash value by 2^24, or 16777216
                truncatedHash <<= 8;
                truncatedHash += hash[offset + 3];
                
            //Get a 6 digit value, by taking the modulus by 1000000.
            string otp = (truncatedHash % 1000000).ToString("D6");

            return otp;
        }
        
    }
}

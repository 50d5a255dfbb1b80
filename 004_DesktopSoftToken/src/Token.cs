using System;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace DesktopSoftToken
{
    /// <summary>
    /// Container for the token state and methods to access it.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Token
    {
        /// <summary>
        /// Written before the JSON of a re-encrypted file, so a saved file opening with these
        /// characters is the newer format.
        /// </summary>
        [JsonIgnore]
        internal static readonly string V5Prolog = "31706179704728500";

        /// <summary>
        /// The initial seed for the token
        /// </summary>
        [JsonProperty("key", NullValueHandling = NullValueHandling.Ignore)]
        private byte[] InitialUnencryptedSeed;


        /// <summary>
        /// Stores the protected encrypted form of the seed.
        /// </summary>
        [JsonProperty("encryptedKey", NullValueHandling = NullValueHandling.Ignore)]
        private byte[] EncryptedSeed { get; set; }

        /// <summary>
        /// Used both as the cipher IV and as the extra entropy for Windows data protection, so it
        /// must stay paired with EncryptedSeed.
        /// </summary>
        [JsonProperty("IV", NullValueHandling = NullValueHandling.Ignore)]
        private byte[] IV { get; set; }

        [JsonProperty("salt", NullValueHandling = NullValueHandling.Ignore)]
        private byte[] Salt { get; set; }
        /// <summary>
        /// Public key certificate for current token. 
        /// </summary>
        [JsonProperty("cert", NullValueHandling = NullValueHandling.Ignore)]
        public byte[] Cert { get; set; }

        /// <summary>
        /// Contains the serial number of the token
        /// </summary>
        [JsonProperty("tokenSerial", NullValueHandling = NullValueHandling.Ignore)]
        public string TokenSerial { get; set; }

        /// <summary>
        /// The result of the challenge
        /// </summary>
        [JsonProperty("result", NullValueHandling = NullValueHandling.Ignore)]
        public String Result { get; set; }

        /// <summary>
        /// The customer id
        /// </summary>
        [JsonProperty("customerId")]
        public string CustomerId { get; set; }

        /// <summary>
        /// The user fo the token
        /// </summary>
        [JsonProperty("userName")]
        public string UserName { get; set; }

        /// <summary>
        /// The organisation of the user
        /// </summary>
        [JsonProperty("organisation")]
        public string Organisation { get; set; }

        /// <summary>
        /// Time servers
        /// </summary>
        [JsonProperty("timeServers")]
        public string[] TimeServers { get; set; }

        /// <summary>
        /// Theme Version
        /// </summary>
        [JsonProperty("themeVersion")]
        public string themeVersion { get; set; }

        /// <summary>
        /// Gradient
        /// </summary>
        [JsonProperty("gradient")]
        public string[] Gradient { get; set; }

        /// <summary>
        /// Is Password required
        /// </summary>
        [JsonProperty("isPassword")]
        public string isPassword { get; set; }

        /// <summary>
        /// Minimum password length
        /// </summary>
        [JsonProperty("passwordMinLength")]
        public int passwordMinLength { get; set; }

        /// <summary>
        /// Maximum password length
        /// </summary>
        [JsonProperty("passwordMaxLength")]
        public int passwordMaxLength { get; set; }

        /// <summary>
        /// Is Password numeric
        /// </summary>
        [JsonProperty("numericPassword")]
        public bool isNumericPassword { get; set; }

        /// <summary>
        /// Contains a hash of the key
        /// </summary>
        public string KeyHash { get; set; }
        /// <summary>
        /// Not marked as a JsonProperty, so with opt-in serialization this and challenge never
        /// reach the stored file.
        /// </summary>
        public MutualState state { get; set; }
        /// <summary>
        /// Mutual Challenge
        /// </summary>
        public byte[] challenge { get; set; }

        /// <summary>
        /// Whether using V5 encryption
        /// </summary>
        [JsonIgnore]
        internal bool V5 { get; set; }

        /// <summary>
        /// Token Path for Upgrades to V5
        /// </summary>
        [JsonIgnore]
        internal String TokenPath { get; set; }

        /// <summary>
        /// Constructor. Optionally takes the unencrypted seed value.
        /// </summary>
        /// <param name="initialUnencryptedSeed">Unencrypted seed</param>
        public Token(byte[] initialUnencryptedSeed = null, byte[] cert = null)
        {
            InitialUnencryptedSeed = initialUnencryptedSeed;
            Cert = cert;
            state = MutualState.NONE;
            challenge = null;
            KeyHash = "Encrypted";
            // New tokens always start in the newer format; only a loaded older file clears this.
            V5 = true;
        }

        public void SetUnencryptedSeed(byte[] initialUnencryptedSeed = null, byte[] cert = null)
        {
            InitialUnencryptedSeed = initialUnencryptedSeed;
            Cert = cert;
        }

        /// <summary>
        /// Sets the password on the token.
        /// </summary>
        /// <param name="password">The new password</param>
        /// <param name="oldPassword">The old password. Must match or nothing is performed.</param>
        /// <returns>Returns true if password changed. false if password not changed.</returns>
        public bool SetPassword(string password, string oldPassword = null)
        {
            // Change object based on password

            bool unableProcess;
            // A null oldPassword skips decryption and yields the plain initial seed, which is how
            // the first password gets set.
            byte[] key = GetDecryptedSeed(oldPassword, out unableProcess);
            if (unableProcess == true)
                return false;

            byte[] salt = Salt;
            byte[] iv = IV;
            // Salt and IV are passed by ref so the crypto routine can create them when they are
            // still null.
            byte[] encryptedSeed = Crypto.encryptTokenKey(key, password, ref salt, ref iv, V5);
            if (encryptedSeed == null)
                return false;

            // Stored only after encryption succeeds, so a failure leaves the old salt, IV and seed
            // together.
            Salt = salt;
            IV = iv;

            EncryptedSeed = ProtectedData.Protect(encryptedSeed, IV,
                                                      DataProtectionScope.CurrentUser);

            // Drops the plain seed once it is encrypted, so only the protected form gets
            // serialized.
            InitialUnencryptedSeed = null;
            return true;
        }

        /// <summary>
        /// Returns the decrypted seed
        /// </summary>
        /// <param name="password">Password to decrypted seed</param>
        /// <returns>null of can't get seed. Decrypted seed otherwise.</returns>
        internal byte[] GetDecryptedSeed(string password, out bool unableProcess)
        {
            // Older-format seeds are refused under FIPS mode, with unableProcess telling this
            // apart from a wrong password.
            unableProcess = Util.GetFipsMode() && !V5;
            if (unableProcess)
                return null;
            try
            {
                // Without an encrypted seed or password the plain initial seed is returned, which
                // may itself be null.
                if (EncryptedSeed != null && password != null)
                {
                    byte[] unprotectedSeed = ProtectedData.Unprotect(EncryptedSeed, IV,
                                                         DataProtectionScope.CurrentUser);
                    byte[] seed = Crypto.decryptTokenKey(unprotectedSeed, password, Salt, IV, V5);
                    if (seed == null)
                        return null;

                    byte[] hash;
                    if (Environment.OSVersion.Version.Major < 6)
                        hash = new SHA256Managed().ComputeHash(seed);
                    else
                        hash = new SHA256CryptoServiceProvider().ComputeHash(seed);
                    // Last two hash bytes as four hex digits, e.g. bytes 0x0A and 0xFF give
                    // "0aff".
                    KeyHash = string.Format("{0:x2}{1:x2}", hash[hash.Length - 2], hash[hash.Length - 1]);

                    // One-time upgrade of an older-format token: re-encrypt in the newer format
                    // and rewrite the file while the password is at hand.
                    if (!V5 && IV != null && Salt != null && EncryptedSeed != null && TokenPath != null )
                    {
                        byte[] oldSeed = EncryptedSeed;
                        byte[] salt = Salt;
                        byte[] iv = IV;

                        bool success = false;
                        try
                        {
                            byte[] reencrypted = Crypto.encryptTokenKey(seed, password, ref salt, ref iv, true);
                            if (reencrypted != null)
                            {
                                String content;
                                // IV is read here after encryptTokenKey may have replaced the
                                // local iv, so the entropy stays the one the property holds.
                                EncryptedSeed = ProtectedData.Protect(reencrypted, IV,
                                    DataProtectionScope.CurrentUser);
                                V5 = true;
                                content = V5Prolog+JsonConvert.SerializeObject(this);
                                try
                                {
                                    Util.WriteIsolatedFileString(TokenPath, content);
                                }
                                catch (Exception e)
                                {
                                    // If the original file cannot be replaced, the upgraded
                                    // content goes to a side file with the newer-format extension.
                                    Util.WriteIsolatedFileString(TokenPath+DesktopSoftTokenProgram.V5_EXTENSION, content);
                                }
                                success = true;
                            }
                        }
                        catch (Exception e) { }
                        if (!success)
                        {
                            // Any failure restores the older seed and flag so the token still
                            // opens the old way.
                            EncryptedSeed = oldSeed;
                            V5 = false;
                        }

                        // Cleared whether or not it worked, so the upgrade is tried at most once
                        // per load.
                        TokenPath = null;
                    }


                    return seed;
                }
                else
                    return InitialUnencryptedSeed;
            }
            catch (CryptographicException e)
            {
                // A wrong password or data protected by another user surfaces here and is reported
                // as null.
                return null;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using System.Configuration.Install;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using Ionic.Zip;

namespace DesktopSoftToken
{
    /// <summary>
    /// Startup, per-token storage (one directory per customer id), provisioning against the server,
    /// and theme download.
    /// </summary>
    static class DesktopSoftTokenProgram
    {
        #region Constant data
        internal static readonly string TOKEN_JSON = "token.json";
        /// <summary>
        /// A token.json.v5 file is folded into token.json by LoadToken. V5 status comes from the
        /// file's content prolog, not from its name.
        /// </summary>
        internal static readonly string V5_EXTENSION = ".v5";
        
        /// <summary>
        /// The URL of the Provisioning Server
        /// </summary>                
        internal static readonly string BASE_PROVISIONING_URL = "https://mobile.fabrikam.example/5a/Default.aspx";
        /// <summary>
        /// The URL of the ThemeProvider
        /// </summary>
        private static readonly string THEME_PROVIDER_URL = "https://mobile.fabrikam.example/5a.tp/ThemeProvider.aspx";

        /// <summary>
        /// Provides an initial token. If no Token can be retrieved via any other means,
        /// a token containing this seed will be provided.
        /// </summary>
        internal static readonly byte[] TEST_TOKEN_SEED = { (byte)'a', (byte)'a', (byte)'a', (byte)'a', (byte)'a', (byte)'a', (byte)'b' };

        /// <summary>
        /// Provides a default gradient for default colors. 
        /// </summary>
        internal static readonly string[] DEFAULT_GRADIENT = new string[] { "#1A98FF", "#0075F2" };
        #endregion // Constant data

        /// <summary>
        /// Used to initialize the colors for the MainScreenPanel
        /// </summary>
        internal static string[] CURRENT_GRADIENT = new string[] { "#1A98FF", "#0075F2" };
        /// <summary>
        /// Stores the password protected for the current user
        /// </summary>
        private static byte[] passwd;
        /// <summary>
        /// Holds the entropy needed to decrypt the password
        /// </summary>
        private static readonly byte[] entropy;

        /// <summary>
        /// Gets the token that is being operated on.
        /// </summary>
        internal static Token CurrentToken
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the user password
        /// </summary>
        internal static string Password
        {
            // The password is kept only DPAPI-protected. The entropy is random for each process,
            // so the protected bytes are useless after a restart and must not be persisted.
            get
            {
                return passwd == null ? null : UTF8Encoding.UTF8.GetString(ProtectedData.Unprotect(passwd, entropy, DataProtectionScope.CurrentUser));
            }
            set
            {
                passwd = value == null ? null : ProtectedData.Protect(UTF8Encoding.UTF8.GetBytes(value), entropy, DataProtectionScope.CurrentUser);
            }
        }

        /// <summary>
        /// Holds the user-specific token data location
        /// </summary>
        internal static string UserDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Fabrikam");
        /// <summary>
        /// Holds the user-specific theme information
        /// </summary>
        internal static string ThemeDataPath = Path.Combine(UserDataPath, "Theme") + Path.DirectorySeparatorChar;

        /// <summary>
        /// 16 fresh random bytes on every start. See Password.
        /// </summary>
        static DesktopSoftTokenProgram()
        {
            // Create Entropy
            var rnd = new RNGCryptoServiceProvider();
            entropy = new byte[16];
            rnd.GetBytes(entropy);
        }

        /// <summary>
        /// Entry point
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Both calls must come before any window is created. SetCompatibleTextRenderingDefault
            // throws if called afterwards.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // May end the process before any token is read.
            CheckOS();
            
            //Check to see if there is at least 1 token
            //if there is load it and see if it is valid.
            //--------------------------------
            //If there is no token load the test token,
            //open up NoTokenScreen.
            int tokenNumber = getTokenNumber();
            // A token is loaded only when exactly one is stored. With zero, or two or more, the
            // placeholder is used.
            if (tokenNumber == 1)
            {
                CurrentToken = LoadToken(getTokenNames()[0]);
                if (CurrentToken == null)
                    tokenNumber = 0;
            }

            // A legacy token cannot be decrypted in FIPS mode, so the placeholder replaces it in
            // memory. The stored file is left untouched.
            if (tokenNumber != 1 || (!CurrentToken.V5 && Util.GetFipsMode()))
            {
                // CustomerId "notoken" marks the placeholder. PollToken sets the same values.
                CurrentToken = new Token(TEST_TOKEN_SEED, null);
                CurrentToken.CustomerId = "notoken";
                CurrentToken.Organisation = null;
                CurrentToken.TokenSerial = null;
            }

            // This passes the directory count, not the load result, so a token that failed to load
            // still counts as 1.
            Application.Run(new MainScreen(getTokenNumber()));
        }

        //-----------TOKEN UTILITIES--------------------
        /// <summary>
        /// Gets the number of tokens in local storage
        /// </summary>
        /// <returns>Number of tokens</returns>
        internal static int getTokenNumber()
        {
            //Check to see that there is at least 1 available token
            return getTokenNames().Length;
        }

        /// <summary>
        /// Gets the customer IDs of available tokens
        /// </summary>
        /// <returns>
        /// The customer IDs for available tokens.
        /// Can be used for loading tokens with the LoadToken method.
        /// </returns>
        internal static string[] getTokenNames()
        {
            //get all the directory listings in DEVICE_PATH.
            string[] tokenNames = Util.Store.GetDirectoryNames("*");
            return tokenNames;
            
        }

        /// <summary>
        /// Deletes a token from memory.
        /// </summary>
        /// <param name="dir">The directory to delete</param>
        internal static void deleteToken(string dir)
        {
                //read all the file names.
                string[] fileNames = Util.Store.GetFileNames(dir + "/*");
                // Files are removed first so the directory is empty when DeleteDirectory runs.
                foreach (String s in fileNames)
                {
                    Util.Store.DeleteFile(dir + "/" + s);
                }
                Util.Store.DeleteDirectory(dir);
        }
        
        /// <summary>
        /// Loads a token from memory.
        /// </summary>
        /// <param name="customerId">The directory name of the token</param>
        /// <returns>The parsed token object</returns>
        internal static Token LoadToken(string customerId)
        {
            string jsonFileName;
            string v4Path = customerId + "/" + TOKEN_JSON;
            string v5Path = v4Path + V5_EXTENSION;

            // If a .v5 file exists, it is copied over token.json and read back. It is deleted only
            // when both contents match. If the copy fails or differs, the .v5 file itself is read,
            // so an interruption never loses the only copy.
            if (Util.Store.GetFileNames(v5Path).Length > 0)
            {
                bool fileRestore = false;
                bool written = true;
                try
                {
                    Util.WriteIsolatedFileString(v4Path, Util.ReadIsolatedFileString(v5Path));
                }
                catch (Exception) { written = false; }
                if (written)
                {
                    fileRestore = Util.ReadIsolatedFileString(v5Path) == Util.ReadIsolatedFileString(v4Path);
                    if (fileRestore)
                    {
                        try
                        {
                            Util.Store.DeleteFile(v5Path);
                        }
                        catch (Exception) { }
                    }
                }
                jsonFileName = fileRestore ? v4Path : v5Path;
            }
            else
              jsonFileName = v4Path;

            String tokenInput;

            bool bV5 = false;

            try
            {

                tokenInput = Util.ReadIsolatedFileString(jsonFileName);
            }
            catch (IOException e)
            {
                MessageBox.Show("Cannot read token, error: " +
    ((e.InnerException != null && !String.IsNullOrEmpty(e.InnerException.Message)) ?
    e.InnerException.Message : e.Message), "Token error");

                return null;
            }

            // A V5 token is recognised by its prolog, which must be removed before JSON parsing.
            if (!String.IsNullOrEmpty(tokenInput) && tokenInput.StartsWith(Token.V5Prolog, false, System.Globalization.CultureInfo.InvariantCulture))
            {
                bV5 = true;
                tokenInput = tokenInput.Remove(0, Token.V5Prolog.Length);
            } 

            Token tokenOut;
            try
            {
                tokenOut = JsonConvert.DeserializeObject<Token>(tokenInput);
            }
            catch (JsonException e)
            {
                MessageBox.Show("Cannot read token, error: " + e.Message, "Token error");
                return null;
            }

            // A null result is passed back like a read failure. Main treats both as no token.
            if (tokenOut != null)
            {
                // V5 status comes only from the prolog, not from the JSON.
                tokenOut.V5 = bV5;

                if (!bV5)
                    tokenOut.TokenPath = jsonFileName;
            }

            return tokenOut;
        }

        /// <summary>
        /// Saves the current token.
        /// If a token needs to be saved prior to this being set,
        /// that is handled in the constructor.
        /// </summary>
        /// <param name="password">The password to use</param>
        /// <param name="oldPassword">The old password to use</param>
        internal static bool SaveCurrentToken(String password, String oldPassword = null)
        {
            // Allow SetPassword to do FIPS compliance checking etc.
            if (!CurrentToken.SetPassword(password, oldPassword))
                return false;

            // The prolog is written again here to mirror LoadToken's stripping. If SetPassword
            // fails, nothing is written.
            string tokenString = (CurrentToken.V5 ? Token.V5Prolog : String.Empty) + JsonConvert.SerializeObject(CurrentToken);

            // Always token.json, never the .v5 name. The directory must equal CustomerId so that
            // getTokenNames and LoadToken find it.
            Util.WriteIsolatedFileString(CurrentToken.CustomerId + "/" + TOKEN_JSON, tokenString);

            return true;
        }
        //-----END TOKEN UTILITIES------------------

        /// <summary>
        /// Provides a provisioning code.
        /// </summary>
        /// <returns></returns>
        internal static string GetCode(ref RSACryptoServiceProvider cryptoProvider, out bool worked)
        {
            // The key pair is made on first call and returned through ref. PollToken must decrypt
            // with this same provider.
            if (cryptoProvider == null)
                cryptoProvider = new RSACryptoServiceProvider(2048, new CspParameters() { Flags = CspProviderFlags.NoPrompt });
            
            RSAParameters publicKey = cryptoProvider.ExportParameters(false);

            // Layout: modulus length (4 bytes), exponent length (4 bytes), modulus, exponent.
            // Lengths use BitConverter's machine byte order. A 2048-bit modulus with a 3-byte
            // exponent gives 8+256+3 = 267 bytes.
            byte[] data = new byte[8 + publicKey.Modulus.Length + publicKey.Exponent.Length];
            Array.Copy(BitConverter.GetBytes(publicKey.Modulus.Length), 0, data, 0, 4);
            Array.Copy(BitConverter.GetBytes(publicKey.Exponent.Length), 0, data, 4, 4);
            Array.Copy(publicKey.Modulus, 0, data, 8, publicKey.Modulus.Length);
            Array.Copy(publicKey.Exponent, 0, data, 8 + publicKey.Modulus.Length, publicKey.Exponent.Length);

            string encodedData = Util.URLencode(data);

            try
            {
                String request = BASE_PROVISIONING_URL + "?type=device&action=new&data=" + encodedData;

                String response = Util.LoadURL(request);

                // The first character 's' means success. The rest is the code, or otherwise the
                // server's message.
                worked = !String.IsNullOrEmpty(response) && response[0] == 's';

                // A null or empty response makes this throw. The catch then returns the exception
                // message with worked = false.
                return response.Substring(1);
            }
            catch (Exception e)
            {
                worked = false;
                return e.Message;
            }
        }

        /// <summary>
        /// Polls the Provisioning server to see if it can retrieve a provisioned token.
        /// </summary>
        /// <returns></returns>
        internal static Token PollToken(RSACryptoServiceProvider cryptoProvider, string id)
        {
            try {
                String request = BASE_PROVISIONING_URL + "?type=device&action=query&id=" + id;

                String ret = Util.LoadURL(request);

                // Any reply not starting with 's' means no token yet, and null is returned.
                if (ret != null && ret.StartsWith("s"))
                {
                    ret = ret.Substring(1);

                    byte[] wrappedSeed = Util.URLdecode(ret);

                    // OAEP padding (true) must match what the server used to wrap the seed.
                    byte[] seed = cryptoProvider.Decrypt(wrappedSeed, true);

                    byte[] cert = null;
                    String certResp = Util.LoadURL(BASE_PROVISIONING_URL + "?type=device&action=cert&id=" + id);
                    // The certificate is optional and stays null unless the reply starts with 's'.
                    if (certResp.StartsWith("s")) {
                        cert = Util.URLdecode(certResp.Substring(1));
                    }

                    string accountName = "Fabrikam";
                    String doneResponse = Util.LoadURL(BASE_PROVISIONING_URL + "?type=device&action=done&id=" + id);
                    ResponseObject responseObject;
                    try
                    {
                        // Unescapes passwordSettings, sent as a quoted JSON string.
                        // "passwordSettings":"{\"a\":true}" becomes "passwordSettings":{"a":true}.
                        // The quote replacement must come first.
                        doneResponse = doneResponse.Replace("\\\"", "\"");
                        doneResponse = doneResponse.Replace("\"{\"", "{\"");
                        doneResponse = doneResponse.Replace("}\"}", "}}");

                        responseObject = JsonConvert.DeserializeObject<ResponseObject>(doneResponse);
                        accountName = responseObject.CustomerId + "(" + responseObject.userName + ")";
                    }
                    catch (Exception)
                    {
                        Token testToken = new Token(seed, cert);
                        testToken.CustomerId = "Fabrikam";
                        testToken.UserName = "default";
                        testToken.isPassword = "required";
                        return testToken;
                    }

                    // Removes every theme directory whose path contains accountName as a
                    // substring. It first waits for deleteThread to end.
                    String themePath = DesktopSoftTokenProgram.ThemeDataPath;

                    if (!Directory.Exists(themePath))
                        Directory.CreateDirectory(themePath);
                    String[] paths = Directory.GetDirectories(themePath);
                    foreach (String path in paths)
                    {
                        try {
                            if (path.Contains(accountName))
                            {
                                try
                                {
                                    while (deleteThread != null && deleteThread.IsAlive) { };
                                }
                                catch { }
                                if (path.Contains(accountName))
                                {
                                    // The current token becomes the placeholder whenever a
                                    // matching directory is found.
                                    CurrentToken = new Token(TEST_TOKEN_SEED, null);
                                    CurrentToken.CustomerId = "notoken";
                                    CurrentToken.Organisation = null;
                                    CurrentToken.TokenSerial = null;
                                }
                                // Errors here, including the IOException from GetThemeDirectory,
                                // are ignored.
                                Directory.Delete(GetThemeDirectory(accountName), true);
                            }
                        } catch (Exception) { }
                    }

                    // responseObject is non-null here, because a null result throws inside the try
                    // above and returns the fallback token.
                    Token results = SaveTheme(responseObject.CustomerId, responseObject.userName, responseObject.tokenSerial, responseObject.themeVersion, seed, cert);

                    bool requirePassword = responseObject.requirePassword;
                    bool disablePassword = responseObject.disablePassword;
                    // Contradictory flags fall back to "optional".
                    if (requirePassword == true && disablePassword == true)
                    {

                        requirePassword = disablePassword = false;
                    }
                    results.isPassword = requirePassword ? "required" : disablePassword ? "disabled" : "optional";
                    results.passwordMinLength = responseObject.minPasswordLength;
                    results.passwordMaxLength = responseObject.maxPasswordLength;
                    results.isNumericPassword = responseObject.numericPassword;

                    //if password entry is required and there is not minimum password length, require a length of 1.
                    if(requirePassword && results.passwordMinLength == 0)
                    {
                        results.passwordMinLength = 1;
                    }

                    return results;
                }
            }
            catch (Exception e)
            {
                // Only network, I/O and security errors are logged and turned into null (not
                // ready). Everything else, including decryption errors, propagates.
                if (e is IOException || e is SecurityException || e is WebException)
                {
                    Console.WriteLine(e);
                }
                else
                {
                    throw;
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces the token passed by ref with the one parsed from the theme's config.json.
        /// </summary>
        internal static Token LoadTheme(String CustomerID, ref Token token)
        {
            //Load the folder for the Customer's
            //If there are more than one, it will only choose one, 
            //so that there can only be one token at a time.
            string dirName = CustomerID;

            using (StreamReader sr = new StreamReader(GetThemeDirectory(dirName) + "/config.json"))
            {
                string json = sr.ReadToEnd();
                token = JsonConvert.DeserializeObject<Token>(json);
            }

            //Set the Customer ID here rather than in the JSON,
            //because it is already abviously the CustomerID
            token.CustomerId = CustomerID;

            return token;
        }

        /// <summary>
        /// If downloading or extracting the theme fails, the token is returned with seed, serial
        /// and id but no theme.
        /// </summary>
        internal static Token SaveTheme(String CustomerID, String userName, String tokenSerial, String themeVersion, byte[] initialUnencryptedSeed = null, byte[] cert = null)
        {
            Token tempToken = new Token(null, null);
            //Make a WebRequest for Theme information
            using (WebClient themeClient = new WebClient())
            {
                if (DesktopSoftToken.Properties.Settings.Default.UseProxy)
                {
                    WebProxy myProxy = new WebProxy(DesktopSoftToken.Properties.Settings.Default.ProxyAddress, DesktopSoftToken.Properties.Settings.Default.ProxyPort);
                    myProxy.BypassProxyOnLocal = DesktopSoftToken.Properties.Settings.Default.ByPass;
                    themeClient.Proxy = myProxy;
                }
                else
                {
                    themeClient.Proxy = WebRequest.DefaultWebProxy;
                }
                //Set Query String variables
                System.Collections.Specialized.NameValueCollection queryStrings = new System.Collections.Specialized.NameValueCollection();
                queryStrings.Add("CustomerID", CustomerID);
                queryStrings.Add("screenH", "620");
                queryStrings.Add("screenW", "520");
                queryStrings.Add("tokenSerial", tokenSerial);
                queryStrings.Add("themeVersion", themeVersion);
                themeClient.QueryString = queryStrings;

                //download information
                CustomerID = CustomerID + "(" + userName + ")";
                try
                {
                    // The fixed file name in the temp folder is overwritten by every call.
                    themeClient.DownloadFile(THEME_PROVIDER_URL, Path.GetTempPath() + "Data");
                }
                catch (Exception)
                {
                    tempToken.SetUnencryptedSeed(initialUnencryptedSeed, cert);
                    tempToken.TokenSerial = tokenSerial;
                    tempToken.CustomerId = CustomerID;
                    return tempToken;
                }
            }


            //extract theme zip  
            {
                if (File.Exists(Path.GetTempPath() + "Data"))
                {
                    string themeDir = GetThemeDirectory(CustomerID);
                    ZipFile zip = new ZipFile(Path.GetTempPath() + "Data");
                    if (!Directory.Exists(Path.GetDirectoryName(themeDir)))
                    {
                        Directory.CreateDirectory(themeDir);
                    }
                    
                    try
                    {
                        zip.ExtractAll(themeDir);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                        // As when the download fails: the token without the theme.
                        tempToken.SetUnencryptedSeed(initialUnencryptedSeed, cert);
                        tempToken.TokenSerial = tokenSerial;
                        tempToken.CustomerId = CustomerID;
                        return tempToken;
                    }
                    finally
                    {
                        // Runs on the fallback return path as well.
                        zip.Dispose();
                    }
                                            

                    using (StreamReader sr = new StreamReader(themeDir + "/config.json"))
                    {
                        String json = sr.ReadToEnd();
                        // Deserialization replaces tempToken entirely, so the seed and id must be
                        // set after it.
                        tempToken = JsonConvert.DeserializeObject<Token>(json);
                    }
                }
                

            }
            tempToken.SetUnencryptedSeed(initialUnencryptedSeed, cert);
            tempToken.CustomerId = CustomerID;

            return tempToken;
        }

        internal static void DeleteTheme(String CustomerID)
        {
        }

        private static string GetThemeDirectory(string name)
        {
            // Rejects empty names, invalid file-name characters (including separators) and "..".
            // This keeps the result a single directory under ThemeDataPath. The IOException it
            // throws is one of the types PollToken logs.
            if (String.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains(".."))
                throw new IOException("Invalid theme name: " + name);
            return ThemeDataPath + name;
        }

        /// <summary>
        /// Not yet used.
        /// </summary>
        internal static void saveSetting()
        {
        }

        /// <summary>
        /// Not yet used.
        /// </summary>
        internal static void loadSetting()
        {
        }

        internal static System.Threading.Thread deleteThread;

        private static void CheckOS()
        {
            Boolean bInFips = Util.GetFipsMode();
            //
            // Check for Windows version. You need at least Vista or 2008 to work with the software due to the FIPS mode enforcement of Windows XP and 2003.
            //
            if (bInFips && System.Environment.OSVersion.Version.Major < 6)
            {
                MessageBox.Show("FIPS mode is supported only on Windows Vista or Windows Server 2008 and higher",
                "Error - not supported", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Exits with code 1 only when FIPS mode is on and the OS major version is below 6.
                Environment.Exit(1);
            }
        }


    }
}

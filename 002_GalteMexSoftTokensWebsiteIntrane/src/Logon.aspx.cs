/*
 * Runs the logon page: it decides which credential a user must give, checks it against the domain,
 * the token API or both, and keeps a logged-on session in application state under a random handle
 * carried in an encrypted cookie. Page_Init does nearly all the work. It loads the shared context,
 * restarting it through Global.Start if absent, and restores a session from the "logonHandle"
 * cookie. It then either answers a first-step request with a JSON hint ("otp", "password", "both")
 * or validates a second-step submission. Once a user is logged on, posted profile fields can be
 * written back to their directory entry, and doJump is set.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Text.RegularExpressions;
using System.Configuration;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Text;
using System.Security.Principal;
using GalteMex.SoftTokens.Intranet;
using System.Net.Security;
using System.Diagnostics;
using System.DirectoryServices;
using System.Linq;
using System.DirectoryServices.AccountManagement;

namespace GalteMex.SoftTokens.Website.Intranet
{
    public partial class Logon : BasePage
    { 
        /// <summary>
        /// Shape of a token-list reply from the API; details holds the user's tokens and is null
        /// when the reply had the single-string shape instead.
        /// </summary>
        [Serializable]
        private class tokenList {
            public string result;
            public string[] details;
        }

        /// <summary>
        /// Fallback shape for a reply whose details is one string rather than an array; Page_Init
        /// copies that string into tokenList.result.
        /// </summary>
        [Serializable]
        private class tokenResult {
            public string result;
            public string details;
        }

        /// <summary>
        /// Body written by SendJsonResponse: Result tells success, and Message carries either a
        /// step hint ("otp", "password", "both") or a translated error text.
        /// </summary>
        private class SendResponse
        {
            public bool Result { get; set; }
            public string Message { get; set; }
        }

        protected bool isUserExist = false;
        protected bool ReadyToJump = false;
        /// <summary>
        /// Becomes true through a live session cookie, a successful logon or an authenticated
        /// Windows identity; Page_Init resets it to false before checking.
        /// </summary>
        protected bool currentlyLoggedOn;
        /// <summary>
        /// Set only once a user is known to be logged on.
        /// </summary>
        protected bool doJump = false;
        /// <summary>
        /// Translated message for a failed step; it stays empty when nothing went wrong.
        /// </summary>
        protected String errorDetail = "";
        /// <summary>
        /// Set by validateCredentials so the failure message can tell a missing group membership
        /// apart from a wrong password.
        /// </summary>
        private bool groupMembershipCheckFailed = false;
        public string CompanyName;

        /// <summary>
        /// Read from application state in Page_Init; every auth-mode and domain decision on this
        /// page comes from it.
        /// </summary>
        private IGlobalContext globalState;

        /// <summary>
        /// Looks up the account by sAMAccountName in the current domain and returns its directory
        /// GUID as a string, or null when nothing matches. Page_Init passes logonUser here
        /// unchanged, and the GUID is the user key sent to ApiClient.List.
        /// </summary>
        private string getUserGUID(string username)
        {
            using (PrincipalContext ctx = new PrincipalContext(ContextType.Domain))
            {
                using (UserPrincipal user = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, username))
                {
                    if (user != null)
                    {
                        return user.Guid.ToString();
                    }
                }

                return null; // user not found
            }
        }

        public DirectoryEntry getEntry(string name)
        {
            DirectoryEntry entry = new DirectoryEntry("LDAP://" + globalState.fullDomain);

            DirectorySearcher search = new DirectorySearcher(entry);
            search.SearchScope = SearchScope.Subtree;
            search.ReferralChasing = ReferralChasingOption.All;
            // The account part of "DOMAIN\user" is escaped so that characters such as *, ( and ) match
            // literally instead of changing the filter.
            search.Filter = "(sAMAccountName=" + EscapeLdapFilterValue(name.Substring(name.IndexOf('\\') + 1)) + ")";

            SearchResult result = search.FindOne();

            // FindOne returns null when no account matches, so this line then throws, and callers
            // must expect an exception for unknown names. The entry shares the searcher's connection:
            // disposing it releases that connection.
            DirectoryEntry entryToUpdate = result.GetDirectoryEntry();

            return entryToUpdate;
        }

        /// <summary>
        /// Replaces backslash, *, (, ) and NUL with a backslash plus two hex digits, for example
        /// "a*b" becomes "a\2ab". Null in gives null out. The backslash is escaped too, so input
        /// that already looks escaped is still matched literally.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null) return null;
            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        protected void Page_Unload(object sender, System.EventArgs e)
		{
			
        }
        protected bool validateCredentials(string username, string password)
        {
            // Every directory error is caught and turned into false, so a lookup problem counts as
            // not being a member rather than failing the logon with an exception.
            Func<PrincipalContext, string, string, bool> checkGroupMembership = (pc, groupName, userName) =>
            {
                Trace.Write("Checking group membership for " + username);

                try
                {
                    Trace.Write("Fetching user " + userName);
                    UserPrincipal user = UserPrincipal.FindByIdentity(pc, IdentityType.SamAccountName, userName);
                    Trace.Write((user == null ? "Failed to fetch user " : "Fetched user ") + userName);

                    if (user == null)
                    {
                        return false; // user not found
                    }

                    try
                    {
                        Trace.Write("Fetching user's groups");
                        // A group counts as a match when its Name, or a non-blank DisplayName,
                        // equals the required name ignoring case.
                        var groups = user.GetAuthorizationGroups();
                        Trace.Write("Fetched user's groups");
                        bool isMember = groups.OfType<GroupPrincipal>().Any(g => g.Name.Equals(groupName, StringComparison.OrdinalIgnoreCase) || (!String.IsNullOrWhiteSpace(g.DisplayName) && g.DisplayName.Equals(groupName, StringComparison.OrdinalIgnoreCase)));
                        Trace.Write("Completed group membership check: " + isMember.ToString());

                        return isMember;
                    }
                    catch (Exception optExc)
                    {
                        // This exception may occur because the directory schema on the user account does not support Active Directory security groups.
                        Exception e = optExc.InnerException == null ? optExc : optExc.InnerException;
                        Trace.Write("Could not fetch user's groups, exception: " + (e.Message ?? "no description"));
                    }

                    // Try to resolve group(s) manually

                    Trace.Write("Fetching AD group " + groupName);
                    // Reached only when listing the user's groups threw; the group itself is
                    // looked up instead and membership is tested against it.
                    GroupPrincipal group = GroupPrincipal.FindByIdentity(pc, groupName);
                    Trace.Write((group == null ? "Failed to fetch AD group " : "Fetched AD group ") + groupName);

                    if (group == null)
                    {
                        return false; // group not found
                    }

                    Trace.Write("Validating group membership");
                    bool isDirectMember = user.IsMemberOf(group);
                    Trace.Write("Finished validating group membership: " + isDirectMember.ToString());

                    return isDirectMember;
                }
                catch (Exception outerExc)
                {
                    Exception e = outerExc.InnerException == null ? outerExc : outerExc.InnerException;
                    Trace.Write("Failed user's group membership check, exception: " + (e.Message ?? "no description"));
                }

                return false;
            };

            // An empty or missing setting turns the group check off entirely.
            string requiredGroup = Convert.ToString(ConfigurationManager.AppSettings["Required Group"]);

            Trace.Write("Contacting domain controller to validate credentials");
            if (username.Contains('\\'))
            {

                using (PrincipalContext pc = new PrincipalContext(ContextType.Domain, username.Substring(0, username.IndexOf('\\'))))
                {
                    string actualUsername = username.Substring(username.IndexOf('\\') + 1);
                    Trace.Write("Validating credentials (explicit domain)");
                    bool isValid = pc.ValidateCredentials(actualUsername, password);
                    Trace.Write("Finished validating credentials: " + isValid.ToString());

                    if (isValid && !String.IsNullOrWhiteSpace(requiredGroup))
                    {
                        isValid = checkGroupMembership(pc, requiredGroup, actualUsername);
                        // Only written when a group check ran, so a plain wrong password leaves it
                        // false.
                        groupMembershipCheckFailed = !isValid;
                    }

                    return isValid;
                }
            }
            else
            {
                using (PrincipalContext pc = new PrincipalContext(ContextType.Domain))
                {
                    Trace.Write("Validating credentials (implicit domain)");
                    bool isValid = pc.ValidateCredentials(username, password);
                    Trace.Write("Finished validating credentials: " + isValid.ToString());

                    if (isValid && !String.IsNullOrWhiteSpace(requiredGroup))
                    {
                        isValid = checkGroupMembership(pc, requiredGroup, username);
                        groupMembershipCheckFailed = !isValid;
                    }

                    return isValid;
                }
            }

        }

        protected void Page_Init(object sender, System.EventArgs e)
        {
            //get the company name into the UI
            CompanyName = Convert.ToString(ConfigurationManager.AppSettings["Company Name"] ?? "GalteMex");
            // The context is read once per page instance; if application state lacks it, because
            // start-up failed or ran in "test" mode, Start runs again here.
            if (globalState == null)
            {
                globalState = Application["global state"] as IGlobalContext;
                if (globalState == null)
                {
                    Global.Start(Application);
                    globalState = Application["global state"] as IGlobalContext;
                }
            }
            // A missing password stays null rather than becoming empty, and that null is what
            // marks a first-step request below.
            string logonUser = Request.Params["logonUser"] ?? "";
            string logonPassword = Request.Params["logonPass"] ?? null;
            // The password arrives URI-escaped and is decoded only when it is not blank.
            if (!String.IsNullOrWhiteSpace(logonPassword)) logonPassword = Uri.UnescapeDataString(logonPassword);
            string logonType = Request.Params["lwtype"] ?? null;
            string logonUserWithDomain = null;
            string txtUserFirstName = Request.Params["txtUserFirstName"]; 
            string txtUserLastName = Request.Params["txtUserLastName"]; 
            string txtUserEmailAddress = Request.Params["txtUserEmailAddress"]; 
            string txtUserPhoneNumber = Request.Params["txtUserPhoneNumber"];
            string txtUserWorkPhoneNumber = Request.Params["txtUserWorkPhoneNumber"]; 

            currentlyLoggedOn = false;

            foreach (string k in Request.Cookies.AllKeys)
            {
                if (k == "logonHandle")
                {
                    try
                    {
                        HttpCookie cookie = Request.Cookies["logonHandle"];
                        // Decrypting the cookie value gives the Base64 handle that was used as the
                        // application-state key at logon.
                        string handle = (cookie == null) ? string.Empty : DecryptCookie(cookie.Value);
                        if (Application.Contents[handle] != null)
                        {
                            // #14091 - Condition to handle previous mechanism of creating cookies. 

                            // Sometimes previous cookies scheme remains but the value of it read as "System.Object" string; 
                            //that's why we getting cast exception.

                            userStamp us;
                            try
                            {
                                // An entry of another type fails the cast and is replaced by a
                                // stamp at time 0, which the age check below treats as expired, so
                                // the entry is removed.
                                us = (userStamp)Application.Contents[handle];
                            }
                            catch
                            {
                                us = new userStamp(0, "");
                            }

                            // A session lasts 1800 seconds from logon: a stamp taken at 1000 is
                            // accepted up to 2799. The stamp is not refreshed here, so activity
                            // does not extend it.
                            if (UTCtime() - us.time < 1800)
                            {
                                currentlyLoggedOn = true;
                                logonUserWithDomain = us.user;
                            }
                            else
                            {
                                // Expired handles are removed so old sessions do not stay in
                                // application state.
                                Application.Contents.Remove(handle);
                            }
                        }
                    }
                    catch
                    {
                        // Any failure while reading the cookie simply leaves the user logged off.
                        currentlyLoggedOn = false;
                    }
                }
            }

            if (!currentlyLoggedOn || logonUserWithDomain == null)
            {
                #region not logged in
                // First step: a user name without a password asks which credential to show next.
                // Token and Domain modes answer at once, without calling the API.
                if (logonUser != "" && logonPassword == null)
                {
                    if (globalState.authMode == AuthMode.Token)
                    {
                        SendJsonResponse(new SendResponse { Result = true, Message = "otp" });
                        return;
                    }
                    else if (globalState.authMode == AuthMode.Domain)
                    {
                        SendJsonResponse(new SendResponse { Result = true, Message = "password" });
                        return;
                    }
                    else // mode is active-dir-and-app
                    {
                        try
                        {
                            string result;
                            // The API lists the user's tokens by directory GUID. A false return
                            // means the call itself failed, and result then holds the error
                            // detail.
                            if (!ApiClient.List(getUserGUID(logonUser), null, out result))
                            {
                                SendErrorToClient(Translate("internalErrorL1"), result);
                                return;
                            }
                            tokenList tl = new tokenList();
                            try
                            {
                                // A reply whose details is not an array fails this parse and is
                                // read with the single-string shape; in that case details ends up
                                // null.
                                tl = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<tokenList>(result);
                            }
                            catch (Exception)
                            {
                                tokenResult tr = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<tokenResult>(result);
                                tl.result = tr.details;
                                tl.details = null; // consistent with tokenList.result having altered
                            }
                            // A user with no tokens listed can only use a password, whatever the
                            // mode.
                            if (tl.details == null)
                            {
                                SendJsonResponse(new SendResponse { Result = true, Message = "password" });
                                return;
                            }
                            if (globalState.authMode == AuthMode.Adaptive)
                            {
                                SendJsonResponse(new SendResponse { Result = true, Message = "otp" });
                                return;
                            }
                            else if (globalState.authMode == AuthMode.Mixed)
                            {
                                SendJsonResponse(new SendResponse { Result = true, Message = "both" });
                                return;
                            }
                            // Reached only when the mode is Adaptive or Mixed by neither test,
                            // that is, none of the handled modes.
                            SendJsonResponse(new SendResponse { Result = false, Message = Translate("internalErrorL2") });
                        }
                        catch (System.Threading.ThreadAbortException) { throw; }
                        catch (Exception ex)
                        {
                            SendJsonResponse(new SendResponse { Result = false, Message = Translate("internalErrorL7") + ex.Message });
                        }
                        // SendJsonResponse ends the response with Response.End. Errors in the
                        // block above are answered as in the second step.
                        return;
                    }
                }
                else if (!String.IsNullOrEmpty(logonUser) && !String.IsNullOrEmpty(logonPassword) && logonType != null)
                {
                    // Second step: this needs a user name, a non-empty password and an lwtype
                    // value. The submitted lwtype is overwritten below from the mode and the
                    // user's tokens, so the check the client asked for does not decide which check
                    // runs.
                    try
                    {
                        if(globalState.authMode == AuthMode.Token)
                        {
                            logonType = "token";
                        }
                        else if (globalState.authMode == AuthMode.Domain)
                        {
                            logonType = "password";
                        }
                        else // Adaptive and Mixed modes
                        {
                            string result;
                            if (!ApiClient.List(getUserGUID(logonUser), null, out result))
                            {
                                SendErrorToClient(Translate("internalErrorL5"), result);
                                return;
                            }
                            logonType = "password";
                            tokenList tl = new tokenList();
                            // Preset so that result is defined before parsing; the fallback parse
                            // overwrites it.
                            tl.result = "error";
                            try
                            {
                                tl = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<tokenList>(result);
                            }
                            catch (Exception)
                            {
                                tokenResult tr = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<tokenResult>(result);
                                tl.result = tr.details;
                                tl.details = null; // consistent with tokenList.result having altered
                            }
                            // Same rule as the first step: no tokens forces a password check.
                            if (tl.details == null)
                            {
                                logonType = "password";
                            }
                            else
                            {
                                if (globalState.authMode == AuthMode.Mixed)
                                {
                                    logonType = "both";
                                }
                                else if (globalState.authMode == AuthMode.Adaptive)
                                {
                                    logonType = "token";
                                }
                                else
                                {
                                    // A user with tokens under a mode other than Mixed or Adaptive
                                    // stops here without being logged on.
                                    errorDetail = Translate("errorConfigIncorrect");
                                    return;
                                }
                            }
                        }
                        bool valid = false;
                        if (logonType == "password")
                        {
                            valid = this.validateCredentials(logonUser, logonPassword);
                        }
                        else if (logonType == "token")
                        {
                            string result;
                            // In token mode the password field carries the one-time code, and only
                            // the exact reply "Verified OK" counts as success.
                            if (!ApiClient.AnonVerifyOtp(logonUser, logonPassword, out result))
                            {
                                SendErrorToClient(Translate("internalErrorL3"), result);
                                return;
                            }
                            if (result == "Verified OK")
                            {
                                valid = true;
                            }
                        }
                        else if (logonType == "both" && Request.Params["logonOTP"] != null)
                        {
                            // In "both" mode the one-time code comes in logonOTP. The domain
                            // password is checked only after the code verifies, so a wrong code
                            // never reaches the domain controller.
                            string result;
                            if (!ApiClient.AnonVerifyOtp(logonUser, Request.Params["logonOTP"], out result))
                            {
                                SendErrorToClient(Translate("internalErrorL4"), result);
                                return;
                            }
                            if (result == "Verified OK")
                            {
                                valid = true;
                            }
                            if (valid)
                            {
                                valid = validateCredentials(logonUser, logonPassword);
                            }
                        }
                        else
                        {
                            // A "both" logon that posted no logonOTP ends here.
                            errorDetail = Translate("internalErrorL6");
                            return;
                        }
                        if (valid)
                        {
                            currentlyLoggedOn = true;
                            // 20 random bytes give a 28-character Base64 handle. It is the
                            // application-state key, and in encrypted form it is the cookie value.
                            byte[] handleBytes = new byte[20];
                            using (System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
                            {
                                rng.GetBytes(handleBytes);
                            }
                            // The stamp records the logon time in Unix seconds and the user name
                            // as typed. That name later feeds getEntry and decides doJump.
                            Application.Contents[Convert.ToBase64String(handleBytes)] =
                              new userStamp(UTCtime(), logonUser);
                            // No expiry is set, so the browser keeps this as a session cookie; the
                            // server-side stamp enforces the 1800-second limit.
                            HttpCookie c = new HttpCookie("logonHandle", BasePage.EncryptCookie(Convert.ToBase64String(handleBytes)));
                            Response.AppendCookie(c);
                            currentlyLoggedOn = true;
                            logonUserWithDomain = logonUser;
                        }
                        else
                        {
                            // Only a failed group check picks the group message; a failed one-time
                            // code also shows incorrectPassword.
                            errorDetail = Translate(groupMembershipCheckFailed ? "groupMembershipCheckFailed" : "incorrectPassword");
                        }
                    }
                    catch (System.Threading.ThreadAbortException) { throw; }
                    catch (Exception ex)
                    {
                        // The exception text is appended to the translated message that the page
                        // shows.
                        errorDetail = Translate("internalErrorL7") + ex.Message;
                    }
                }
                #endregion
            }
            #region set currently logged-on-

            try
            {
                // A request that Windows authentication has already identified counts as logged on
                // and returns at once, skipping the profile update below.
                WindowsIdentity winId = HttpContext.Current.User.Identity as WindowsIdentity;
                if (winId != null && winId.IsAuthenticated && winId.User != null)
                {
                    currentlyLoggedOn = true;
                    doJump = true;
                    return;
                }
            }
            catch (Exception)
            {
            }

            // The profile update needs all five fields posted. Fields that are posted but left
            // empty produce the fillFields1 message instead.
            if ((currentlyLoggedOn) &&
                (logonUserWithDomain != "") &&
                        txtUserFirstName != null &&
                        txtUserLastName != null &&
                        txtUserEmailAddress != null &&
                        txtUserWorkPhoneNumber != null &&
                        txtUserPhoneNumber != null)
            {

                if (txtUserFirstName != "" && txtUserLastName != "" && txtUserEmailAddress != "" && txtUserWorkPhoneNumber != "" && txtUserPhoneNumber != "")
                {
                    try
                    {
                        // The found account's surname, given name, mobile, work phone and mail are
                        // overwritten and written back with one CommitChanges call. Disposing the
                        // entry releases its directory connection.
                        using (DirectoryEntry entryToUpdate = getEntry(logonUserWithDomain))
                        {
                            entryToUpdate.Properties["sn"].Value = txtUserLastName;
                            entryToUpdate.Properties["givenName"].Value = txtUserFirstName;
                            entryToUpdate.Properties["mobile"].Value = txtUserPhoneNumber;
                            entryToUpdate.Properties["telephoneNumber"].Value = txtUserWorkPhoneNumber;
                            entryToUpdate.Properties["mail"].Value = txtUserEmailAddress;

                            entryToUpdate.CommitChanges();
                        }
                    }
                    catch (DirectoryServicesCOMException ex)
                    {
                        errorDetail = Translate("internalErrorL7") + ex.Message;
                    }
                }
                else
                {
                    errorDetail = Translate("fillFields1");
                }
            }


            if (currentlyLoggedOn && logonUserWithDomain != null)
            {
                doJump = true;
            }
            #endregion
        }


        /// <summary>
        /// Whole seconds since 1970-01-01 UTC as an int; session ages are differences between two
        /// of these values.
        /// </summary>
        private int UTCtime()
        {
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
            int secondsSinceEpoch = (int)t.TotalSeconds;
            return secondsSinceEpoch;
        }

        /// <summary>
        /// Certificate callback that returns true only when the TLS checks reported no policy
        /// errors.
        /// </summary>
        public static bool AcceptAllCertifications(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certification, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Fetches a URL with GET and returns the body decoded as Windows-1252. On any failure it
        /// returns the exception message instead, so callers cannot tell an error from a body by
        /// its type. The callback is set on ServicePointManager, which applies to the whole
        /// process.
        /// </summary>
        public string LoadURL(string URL)
        {
            string response = "ERROR";

            try
            {
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);
                HttpWebRequest myRequest = (HttpWebRequest)WebRequest.Create(URL);
                using (HttpWebResponse myResponse = (HttpWebResponse)myRequest.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(myResponse.GetResponseStream(), Encoding.GetEncoding(1252)))
                    {
                        response = reader.ReadToEnd();

                        reader.Close();
                        myResponse.Close();
                    }
                }

            }
            catch (Exception e)
            {
                return e.Message;
            }

            return response;
        }

        protected void Page_Load(object sender, System.EventArgs e)
        {
            // Storing a value makes ASP.NET keep the session and its cookie across requests; an
            // empty session is not kept.
            Session["something"] = "something else";
        }

        /// <summary>
        /// Builds a path under Includes/, adding a slash only when ApplicationPath lacks one: "/"
        /// gives "/Includes/x" and "/app" gives "/app/Includes/x".
        /// </summary>
        public string Includes(string s)
        {
            string tail = this.Request.ApplicationPath.EndsWith("/") ? "" : "/";
            return this.Request.ApplicationPath + tail + "Includes/" + s;
        }

        protected void Page_Error(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Response.End stops the page by throwing ThreadAbortException, which is why Page_Init
        /// rethrows that exception ahead of its general catch blocks.
        /// </summary>
        private void SendJsonResponse(object obj)
        {
            string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(obj);
            Response.AppendHeader("Cache-Control", "no-cache, must-revalidate");
            Response.AppendHeader("Expires", System.DateTime.Now.ToString());
            Response.AppendHeader("Content-type", "application/json");
            Response.Write(json);
            Response.End();
        }

        /// <summary>
        /// The full detail, with a hint about the API state, goes to the trace. The client gets
        /// only the short text, and that text becomes a generic system-unavailable message when the
        /// API configuration is invalid or connectivity was lost.
        /// </summary>
        private void SendErrorToClient(string sanitizedErr, string detailedErr)
        {
            string apiIsBad = " " + Translate("errorApiServiceConfig");
            // The wording for all instances is used when more than one API server is configured.
            string apiIsDownWithOthers = ApiConfig.Servers.Count > 1 ? " " + Translate("errorApiServiceAllInstances") : " " + Translate("errorApiServiceSingleInstance");
            string standardErr = " " + Translate("systemUnavailable");
            if (!ApiConfig.Valid) detailedErr += apiIsBad;
            else if (!ApiClient.Connectivity) detailedErr += apiIsDownWithOthers;
            debug(detailedErr);
            if (!ApiConfig.Valid || !ApiClient.Connectivity) sanitizedErr = standardErr;
            SendJsonResponse(new SendResponse { Result = false, Message = sanitizedErr });
        }

        /// <summary>
        /// Formats only when arguments are passed, so a message that contains braces and comes with
        /// no arguments is written as it is.
        /// </summary>
        public void debug(string msg, params object[] parms)
        {
            if (parms == null || parms.Length == 0) Trace.Write(msg);
            else Trace.Write(string.Format(msg, parms));
        }
    }
}

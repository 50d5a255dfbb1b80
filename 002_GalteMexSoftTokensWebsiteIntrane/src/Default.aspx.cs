/*
 * Serves the intranet token self-service page. On every request Page_Init rebuilds the per-user
 * request context, using a fresh logonHandle cookie when there is one, and works out which ways of
 * getting a token this user may use. For jQuery AJAX posts it then dispatches on the posted action
 * field to send app links, assign hardware tokens, manage tokens, check logins, take feedback or
 * mail a hard-token request, and it ends the response with JSON or plain text. Ordinary page
 * requests go on to Page_Load, which copies the computed flags into hidden fields for the client
 * script. Application["global state"] is built by Global.Start when it is missing and is cleared
 * by Page_Error, which sends the known exception types to matching error pages.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net;
using System.IO;
using System.Text;
using System.Net.Mail;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;

using GalteMex.ActiveDirectory.Library;
using GalteMex.SoftTokens.Intranet;
using GalteMex.SoftTokens.Hosted.Request;

namespace GalteMex.SoftTokens.Website.Intranet
{
    /// <summary>
    /// Most of the protected flags are copied from the global context in MakeRequestContext,
    /// narrowed in Page_Init, and written out in Page_Load, so they are only meaningful after
    /// Page_Init has run.
    /// </summary>
    public class Default : GalteMex.SoftTokens.Website.Intranet.BasePage, ILog
    {
        /// <summary>
        /// Value of the X-Requested-With header that marks an AJAX post; only requests carrying it
        /// reach the action dispatch in Page_Init.
        /// </summary>
        private const string JQUERY_AJAX_REQUEST = "XMLHttpRequest";
        /// <summary>
        /// Values of the posted action form field. Page_Init compares the manage and login values
        /// as prefixes and the others for exact equality.
        /// </summary>
        private const string ACTION_SMS = "sms";
        private const string ACTION_EMAIL = "email";
        private const string ACTION_V5 = "version5";
        private const string ACTION_FEEDBACK_YES = "feedback-yes";
        private const string ACTION_FEEDBACK_NO = "feedback-no";
        private const string ACTION_AUTOTOKEN = "autotoken";
        private const string ACTION_MANAGE = "manage";
        private const string ACTION_LOGIN = "login";
        private const string ACTION_DISPLAYQRCODE = "display-qrcode";

        /// <summary>
        /// These start false and take their values from the global context in MakeRequestContext;
        /// Page_Init can later turn SoftAssignAvailable, usingv5 and ManagementEnabled off for the
        /// current user.
        /// </summary>
        protected bool UsesPIN = false;
        protected bool RequiresPIN = false;
        protected bool EnableUnassign = false;
        protected bool BackHome = false;
        protected bool HardAssignAvailable = false;
        protected bool SoftAssignAvailable = false;
        protected bool SmsAvailableOnSystem = false;
        protected bool EmailAvailableOnSystem = false;
        protected bool userManage = false;
        protected bool usingv5 = false;
        protected bool usingOld = false;
        protected bool MobileNumberEditable = false;
        protected bool EmailEditable = false;
        /// <summary>
        /// Set per user in Page_Init: delivery must be available on the system, and the user must
        /// either have an address on record or be allowed to type one in.
        /// </summary>
        protected bool SmsConfigurableForUser = false;
        protected bool EmailConfigurableForUser = false; 
        /// <summary>
        /// Starts true and is not reassigned in this class, so the QR code action stays offered
        /// whenever soft assignment is available.
        /// </summary>
        protected bool DisplayLinkAsQRCodeEnabled = true; 
        protected bool ManagementEnabled = false;
        protected bool ReqHardTokenEnabled = false;
        protected bool NumericPassword = false;
        /// <summary>
        /// Copied from the global context and sent to the page as decimal strings in the hidden PIN
        /// length fields.
        /// </summary>
        protected int TokenMaxPinLength;
        protected int TokenMinPinLength;

        /// <summary>
        /// Both parts must hold. For example, SMS configurable with a mobile number that is not
        /// editable gives false.
        /// </summary>
        protected bool SmsEditableAndConfigurableForUser { get { return SmsConfigurableForUser && MobileNumberEditable; } }
        protected bool EmailEditableAndConfigurableForUser { get { return EmailConfigurableForUser && EmailEditable; } }
        protected bool SmsOrEmailConfigurableForUser { get { return SmsConfigurableForUser || EmailConfigurableForUser; } }

        /// <summary>
        /// Set in Page_Load to true only when the request is not an authenticated Windows identity
        /// with a SID.
        /// </summary>
        protected bool logoutAvailable = false;
        /// <summary>
        /// Per-request user context made in MakeRequestContext; user data and all token operations
        /// go through it. Page_Error passes it on to the cannot-deploy error page.
        /// </summary>
        protected IRequestContext RequestContext;

        private string cachedEmailAddress;
        private string cachedMobileNumber;

        /// <summary>
        /// Hidden fields that carry the page flags to client script, each holding "1" or "0",
        /// except the two PIN length fields, which hold numbers.
        /// </summary>
        protected HtmlForm formInstall;
        protected HiddenField textFlagHardAssignAvailable;
        protected HiddenField textFlagSoftAssignAvailable;
        protected HiddenField textFlagUsesPIN;
        protected HiddenField textFlagRequiresPIN;
        protected HiddenField textFlagRequiresLogin;
        protected HiddenField textFlagEnableUnassign;
        protected HiddenField textFlagBackHome;
        protected HiddenField textFlagSmsConfigurableForUser;
        protected HiddenField textFlagUserManage;
        protected HiddenField textFlagEmailConfigurableForUser;
        protected HiddenField textFlagDisplayLinkAsQRCodeEnabled;
        protected HiddenField textFlagMobileNumberEditable;
        protected HiddenField textFlagEmailEditable;
        protected HiddenField installFlag;
        protected HiddenField textFlagUsingv5;
        protected HiddenField textFlagUsingOld;
        protected HiddenField textFlagEnableManagement;
        protected HiddenField textFlagEnableReqHardToken;
        protected HiddenField textFlagNumericPassword;
        protected HiddenField textFlagTokenMaxPinLength;
        protected HiddenField textFlagTokenMinPinLength;

        /// <summary>
        /// Picks the global context, which is a test context built from URL path pairs when the
        /// "external URL" setting is "test" and otherwise the shared application state. It copies
        /// the system-wide flags from it and asks it for this request's context. cookieVal is the
        /// decrypted logon handle, or null when there is no fresh one.
        /// </summary>
        protected void MakeRequestContext(string cookieVal)
        {
            debug("+MakeRequestContext");

            IGlobalContext usingGlobalContext = null;
            // A missing setting is coalesced to an empty string, so only the exact value "test"
            // turns test mode on.
            var isTestMode = (ConfigurationManager.AppSettings["external URL"] ?? string.Empty) == "test";
            if (isTestMode)
            {
                // Default answers of the test context; path parameters below can replace any of
                // them or add the using_demo_kek, allow_provisioning, using_v5 and using_old keys.
                var testParameters = new Dictionary<string, object>
                {
                    { "name", "Test Token" },
                    { "username", "test" },
                    { "mobile", "0400000000" },
                    { "email", "support@vendor.example" },
                    { "hard_assign", true },
                    { "soft_assign", true },
                    { "uses_pin", true },
                    { "back_home", true },
                    { "sms_available", false },
                    { "email_available", true },
                    { "mobile_editable", true },
                    { "email_editable", true },
                    { "has_existing_tokens", true }
                };

                if (Request.PathInfo != "/")
                {
                    // PathInfo such as "/name/Bob/uses_pin/false" splits to "", "name", "Bob",
                    // "uses_pin", "false"; Skip(1) drops the leading empty piece, leaving
                    // name/value pairs.
                    var urlParams = Request.PathInfo.Split('/').Skip(1).ToArray();
                    // The i + 1 bound skips a trailing name that has no value, so
                    // "/name/Bob/mobile" only sets name.
                    for (int i = 0; i + 1 < urlParams.Length; i += 2)
                    {
                        var paramName = urlParams[i];
                        var paramValue = urlParams[i + 1];
                        // A value made of a single space stands for an empty value, since an empty
                        // path segment cannot carry one.
                        if (paramValue == " ") paramValue = "";

                        // Names not listed are ignored. Every boolean case uses bool.Parse, which
                        // throws on anything but true or false with the case ignored.
                        switch (paramName)
                        {
                            case "name":
                                testParameters["name"] = paramValue;
                                break;

                            case "username":
                                testParameters["username"] = paramValue;
                                break;

                            case "mobile":
                                testParameters["mobile"] = paramValue;
                                break;

                            case "email":
                                // An empty email value stores null, which lets tests run a user
                                // with no address.
                                if (paramValue == "")
                                {
                                    testParameters["email"] = null;
                                    break;
                                }
                                
                                var parts = paramValue.Split('@');
                                testParameters["email"] = parts[0] + "@" + string.Join(".", parts.Skip(1).ToArray());
                                break;

                            case "uses_pin":
                                testParameters["uses_pin"] = bool.Parse(paramValue);
                                break;

                            case "soft_assign":
                                testParameters["soft_assign"] = bool.Parse(paramValue);
                                break;

                            case "hard_assign":
                                testParameters["hard_assign"] = bool.Parse(paramValue);
                                break;

                            case "sms_available":
                                testParameters["sms_available"] = bool.Parse(paramValue);
                                break;

                            case "email_available":
                                testParameters["email_available"] = bool.Parse(paramValue);
                                break;

                            case "mobile_editable":
                                testParameters["mobile_editable"] = bool.Parse(paramValue);
                                break;

                            case "email_editable":
                                testParameters["email_editable"] = bool.Parse(paramValue);
                                break;

                            case "has_existing_tokens":
                                testParameters["has_existing_tokens"] = bool.Parse(paramValue);
                                break;

                            case "using_demo_kek":
                                testParameters["using_demo_kek"] = bool.Parse(paramValue);
                                break;

                            case "allow_provisioning":
                                testParameters["allow_provisioning"] = bool.Parse(paramValue);
                                break;

                            case "usingv5":
                                // The path name "usingv5" is stored under the key "using_v5", and
                                // "usingOld" under "using_old".
                                testParameters["using_v5"] = bool.Parse(paramValue);
                                break;
							case "usingOld":
                                testParameters["using_old"] = bool.Parse(paramValue);
                                break;
                         }
                    }
                }

                // The test context replaces the shared application state for this request only.
                usingGlobalContext = new TestGlobalContext(testParameters);
            
                // Status needs to understand which testing context to use.
                this.Context.Items["test_global_state"] = usingGlobalContext; 
            }


            if (usingGlobalContext == null)
            {
                // The shared context lives in application state. When it is absent, for example
                // after Page_Error cleared it, Global.Start is called to fill it in and it is read
                // again.
                usingGlobalContext = Application["global state"] as IGlobalContext;
                if (usingGlobalContext == null)
                {
                    Global.Start(Application);
                    usingGlobalContext = Application["global state"] as IGlobalContext;
                }
            }

            // These system-wide flags are copied before the request context is made; the remaining
            // ones are read after MakeRequestContext returns.
            UsesPIN = usingGlobalContext.usesPIN;
            HardAssignAvailable = usingGlobalContext.hardAssignAvailable;
            SoftAssignAvailable = usingGlobalContext.softAssignAvailable;
            SmsAvailableOnSystem = usingGlobalContext.smsDeliveryAvailable;
            EmailAvailableOnSystem = usingGlobalContext.emailDeliveryAvailable;
            userManage = usingGlobalContext.userManageAvailable;
            usingv5 = usingGlobalContext.v5ProvisioningAvailable;
            usingOld = usingGlobalContext.oldProvisioningAvailable;
            MobileNumberEditable = usingGlobalContext.mobileNumberEditable;
            EmailEditable = usingGlobalContext.emailEditable;

            debug("Making request context");
            // Passes the decrypted logon handle, or null, together with the application state so
            // the context can find this user's data.
            RequestContext = usingGlobalContext.MakeRequestContext(cookieVal, Application);
            debug("Finished making request context");

            // Read after the request context is made, in the same order as the code has always
            // used.
            RequiresPIN = usingGlobalContext.requiresPIN;
            BackHome = usingGlobalContext.backHome;
            EnableUnassign = usingGlobalContext.enableUnassign;
            ManagementEnabled = usingGlobalContext.managementEnabled;
            ReqHardTokenEnabled = usingGlobalContext.hardTokenEnabled;
            NumericPassword = usingGlobalContext.numericPassword;
            TokenMaxPinLength = usingGlobalContext.TokenMaxPinLength;
            TokenMinPinLength = usingGlobalContext.TokenMinPinLength;

            debug("-MakeRequestContext");            
        }

        protected void Page_Unload(object sender, EventArgs e)
        {

        }

        public static bool AcceptAllCertifications(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        /// <summary>
        /// Carry out consumption of the wrapped intranet API, load URL.
        /// </summary>
        /// <param name="URL">url to load.</param>
        /// <returns>status string.</returns>
        public string LoadURL(string URL)
        {
            // Performs a blocking GET and returns the whole body as text. On any failure it
            // returns the exception message instead, so the caller tells errors from replies only
            // by content.
            debug("+LoadURL({0})", URL);
            string result = "ERROR";
            try
            {
                HttpWebRequest Req = (HttpWebRequest)System.Net.WebRequest.Create(URL);
                using (HttpWebResponse Resp = (HttpWebResponse)Req.GetResponse())
                {
                    // The body is decoded as Windows code page 1252 no matter what charset the
                    // response declares.
                    using (StreamReader sr = new StreamReader(Resp.GetResponseStream(), System.Text.Encoding.GetEncoding(1252)))
                    {
                        result = sr.ReadToEnd();
                        debug("Response: {0}", result ?? "<empty>");
                    }
                }
            }
            catch (Exception ex)
            {
                // Unwraps one level of inner exception so the message returned is the underlying
                // cause, for example a socket error rather than the WebException wrapper.
                if (ex.InnerException != null) ex = ex.InnerException;
                debug("Exception: {0}", ex.Message ?? "no message");
                return ex.Message;
            }

            debug("-LoadURL({0})", URL);
            return result;
        }

        /// <summary>
        /// Carry out consumption of the wrapped intranet API autoinit, non-blocking call.
        /// </summary>
        /// <param name="URL">url to be loaded.</param>
        /// <returns>status string.</returns>
        public string aLoadURL(string URL)
        {
            // Starts the request and returns at once without waiting for the server. The value
            // returned is always "ERROR" and says nothing about the outcome.
            debug("+aLoadURL({0})", URL);
            var result = "ERROR";

            try
            {
                var Req = (HttpWebRequest)System.Net.WebRequest.Create(URL);
                // The completion callback only closes the response so the connection is released,
                // and it drops any exception because nothing is waiting for the result.
                Req.BeginGetResponse(ar => { try { Req.EndGetResponse(ar).Close(); } catch (Exception) { } }, null);
            }
            catch (Exception ex)
            {
                debug("Exception: {0}", ex.Message ?? "no message");
            }

            debug("-aLoadURL({0})", URL);
            return result;
        }

        /// <summary>
        /// It's a debugger utility.
        /// </summary>
        /// <param name="format">string to be debugged.</param>
        /// <param name="parms">string to be debugger.</param>
        public void debug(string format, params object[] parms)
        {
            // With no arguments the text is written as it is, so braces in a plain message are not
            // treated as format placeholders.
            if (parms == null || parms.Length == 0)
            {
                Trace.Write(format);
            }
            else
            {
                try
                {
                    // A format string that does not match its arguments writes the FormatException
                    // message in place of the entry, so a logging call never throws.
                    Trace.Write(string.Format(format, parms));
                }
                catch (Exception ex)
                {
                    Trace.Write(ex.Message);
                }
            }
            
        }

        /// <summary>
        /// Returns true when the "Manage Token SID" setting is missing or empty, which lets every
        /// user manage; otherwise only the user whose SID equals the setting may.
        /// </summary>
        private bool userCanManage()
        {
            var currentUserSid = RequestContext.UserSID;
            var managingSid = ConfigurationManager.AppSettings["Manage Token SID"] ?? "";
            if (managingSid == "" || currentUserSid == managingSid) return true;
            return false;
        }

        /// <summary>
        /// Whole seconds since the Unix epoch, with the fraction cut off by the int cast. It is
        /// compared with userStamp.time to check the age of a logon.
        /// </summary>
        int UTCtime()
        {
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
            int secondsSinceEpoch = (int)t.TotalSeconds;
            return secondsSinceEpoch;
        }
     
        /// <summary>
        /// Runs before Page_Load. It builds the request context and settles the per-user flags. For
        /// AJAX posts it handles the action and ends the response through SendJsonResponse or
        /// SendPlainResponse; other requests fall through to normal rendering.
        /// </summary>
        protected void Page_Init(object sender, EventArgs e)
        {
            try
            {
                // Null when the form has no action field, for example on a plain GET.
                var action = Request.Form.Get("action");
                debug("+Init: {0}", action ?? "<empty action>");

                // Logout expires every cookie the browser sent by adding an empty cookie of the
                // same name that expired one day ago.
                if (action != null && action.Equals("logout"))
                {
                    var allCookies = Request.Cookies.Count;
                    for (int i = 0; i < allCookies; i++)
                    {
                        var cookieName = Request.Cookies[i].Name;
                        var cookie = new HttpCookie(cookieName);
                        cookie.Expires = DateTime.Now.AddDays(-1d);
                        Response.Cookies.Add(cookie);
                    }
                }

                
                bool didMakeContext = false;
                // A logon handle is used only when the cookie exists, has a value, decrypts to a
                // key present in application state, and that entry is under 30 minutes old.
                if (Request.Cookies["logonHandle"] != null)
                {
                    if (Request.Cookies["logonHandle"].Value != null)
                    {
                        string val = DecryptCookie( Request.Cookies["logonHandle"].Value );
                        if (Application.Contents[val] != null)
                        {
                            // Freshness check: 30*60 is 1800 seconds. A stamp taken at 1000 is
                            // still fresh at 2700, since 1700 < 1800, but stale at 2900, since
                            // 1900 >= 1800.
                            userStamp pk = (userStamp)Application.Contents[val];
                            
                            // check time freshness
                            if ((UTCtime() - pk.time) < 30*60)
                            {
                                MakeRequestContext(val);
                                didMakeContext = true;
                            }
                        }
                    }
                }

                if (!didMakeContext)
                {
                    // Without a fresh handle the context is made with null, and a context with no
                    // account name sends the user to logon below.
                    MakeRequestContext(null);
                }

                debug("Init - checkpoint 1");
                if (RequestContext.UserAccountName == null)
                {
                    // bounce the user back to the start
                    debug("Init - redirecting to logon page");
                    // Response.Redirect ends the response with a ThreadAbortException, which the
                    // first catch below rethrows so the rest of Init does not run.
                    Response.Redirect("logon.aspx");
                }

                // A posted sid sets the context's initial user SID; the email address and mobile
                // number are read only after that assignment, and the email is kept in session
                // under "useremail".
                var userSidValue = Request.Form.Get("sid");

				if (!MiscExtensionMethods.IsNullOrEmpty(userSidValue))
                {
                    RequestContext.InitialUserSID = userSidValue;
                    cachedEmailAddress = RequestContext.UserEmailAddress;
                    cachedMobileNumber = RequestContext.UserMobileNumber;
                    Session.Add("useremail", RequestContext.UserEmailAddress);
                }

                debug("Init - hard token assignment available: {0}, Soft token assignment available: {1}, using v5: {2}", HardAssignAvailable, SoftAssignAvailable, usingv5);
                // Management stays on only if it is enabled system-wide and userCanManage approves
                // this user.
                ManagementEnabled &= userCanManage();
                

                // First guard: with no hard, soft, v5 or management option this throws
                // NoDeploymentOptionsException, which the filtered catch rethrows so Page_Error
                // shows the cannot-deploy page.
                if (!HardAssignAvailable && !SoftAssignAvailable && !usingv5 && !ManagementEnabled)
                {
                    debug("Init - neither soft nor hard tokens are available for assignment");
                    throw new NoDeploymentOptionsException(Translate("neitherHardNorSoft"));
                }

                // For example, email available on the system, no address on record and not
                // editable gives false; the same setup with an address on record gives true.
                EmailConfigurableForUser = EmailAvailableOnSystem && (!string.IsNullOrEmpty(RequestContext.UserEmailAddress) || EmailEditable);
                debug("Init - email configurable for the user: {0}", EmailConfigurableForUser);

                SmsConfigurableForUser = SmsAvailableOnSystem && (!string.IsNullOrEmpty(RequestContext.UserMobileNumber) || MobileNumberEditable);
                debug("Init - sms configurable for the user: {0}", SmsConfigurableForUser);

                // Soft assignment needs some way to deliver the link, such as SMS, email, v5 or a
                // QR code. With none of them it is withdrawn before the second guard.
                if  (!SmsConfigurableForUser && 
                     !EmailConfigurableForUser && 
                     !usingv5 && !DisplayLinkAsQRCodeEnabled)
                {
                    SoftAssignAvailable = false;
                    
                }

                // Second guard, with its own message, after soft assignment may have been
                // withdrawn.
                if (!HardAssignAvailable && !SoftAssignAvailable && !usingv5 && !ManagementEnabled)
                {
                    debug("Init - neither email nor sms delivery is available");
                    throw new NoDeploymentOptionsException(Translate("neitherSmsNorEmail"));
                }

			    // Token limits only hide options and do not throw. The mobile limit turns off soft
			    // assignment and the desktop limit turns off v5.
			    var enoughMobileTokens = RequestContext.mobileTokensUnderLimit;
                var enoughDesktopTokens = RequestContext.desktopTokensUnderLimit;

                if (!enoughMobileTokens) SoftAssignAvailable = false;
                if (!enoughDesktopTokens) usingv5 = false;

                // Requests without the jQuery header skip all action handling and render the page.
                var requestSource = Request.Headers.Get("X-Requested-With");
                debug("Init - request source: {0}", requestSource ?? "undefined");

                debug("Init - checkpoint 2");

                if (requestSource != null && requestSource == JQUERY_AJAX_REQUEST)
                {
                    debug("Init - sessions: {0} -- {1}", Request.Form.Get("sessionID") ?? "no session", Session.SessionID ?? "no session");

                    // The client must echo the current ASP.NET session id in the sessionID field.
                    // A mismatch throws InvalidStateException, which the general catch turns into
                    // a JSON failure reply.
                    if (Request.Form.Get("sessionID") != Session.SessionID)
                    { 
                        debug("Init - session mismatch");
						throw new InvalidStateException(Translate("sessionIdMismatch"));
					}

                    // The QR code action is matched only while QR display is enabled; otherwise
                    // the action falls through to the later checks.
                    if (action == ACTION_DISPLAYQRCODE && 
                        DisplayLinkAsQRCodeEnabled)
                    {
                        debug("Init - processing displayQRCode");

                        if (!SoftAssignAvailable)
                        {
                            throw new InvalidStateException(Translate("qrcodeAssignmentUnavailable"));
                        }

                        var pin = Request.Params["PIN"];

                        var deviceType = GetSubmittedDeviceType(Request.Params["deviceType"]);
                        // The token link is returned as base64 image text in Message with the size
                        // arguments 250 and 250, and the client shows it itself.
                        var base64TokenLink = RequestContext.CreateTokenLinkAsQRCodeBase64(deviceType, pin, 250, 250, 0);
                        SendJsonResponse( new SendResponse { Result = true, Message = base64TokenLink } );

                        debug("Init - finished processing displayQRCode");                
                    }
                    else if (action == ACTION_SMS &&
                        SmsConfigurableForUser)
                    {
                        // The SMS action is matched only when SMS is configurable for this user,
                        // so the inner guard mainly catches soft assignment having been withdrawn.
                        debug("Init - processing sms");

                        if (!SoftAssignAvailable || !SmsConfigurableForUser)
                        {
                            throw new InvalidStateException(Translate("emailAssignmentUnavailable"));
                        }

                        var deviceType = GetSubmittedDeviceType(Request.Params["deviceType"]);
                        debug("Init - device type: {0}", deviceType);

                        string mobile;
                        // An editable number comes from the posted mobile field; otherwise the
                        // number on record is used and anything posted is ignored.
                        if (MobileNumberEditable)
                        {
                            debug("Init - mobile number is editable");
                            mobile = Request.Form.Get("mobile");
                        }
                        else
                        {
                            debug("Init - mobile number not editable");
                            mobile = RequestContext.UserMobileNumber;
                        }
                        debug("Init - mobile: {0}", mobile ?? "<empty>");

                        var pin = Request.Params["PIN"];
                        debug("Init - pin: {0}", pin == null ? "<null>" : pin.Length.ToString());

                        // The debug line above logs only the PIN's length, never its value. The
                        // last argument passed here is false.
                        RequestContext.SendAppDownloadLink(DeliveryMethod.Sms, deviceType, pin, mobile, false);
                        debug("Init - link sent via {0} on device type '{1}' and mobile: {2}", DeliveryMethod.Sms, deviceType, mobile ?? "<empty>");

                        // The success text is the translated prefix followed by the number that
                        // was used.
                        SendJsonResponse(new SendResponse { Result = true, Message = Translate("smsSentTo") + mobile });

                        debug("Init- finished processing sms");
                    }
                    else if (action == ACTION_AUTOTOKEN)
                    {
                        // Hardware token assignment. The OTP typed by the user is matched to a
                        // token either through Yubikey verification or through a token search, and
                        // is then assigned with the hardware token PIN.
                        debug("Performing ACTION_AUTO");

                        if (!HardAssignAvailable)
                        {
                            debug("throwing InvalidStateException");
                            throw new InvalidStateException(Translate("hardTokensUnavailable"));
                        }

                        var uname = RequestContext.UserAccountName;

                        debug("User account Name: {0}", uname ?? "<empty>");
                        // When the API configuration is invalid or no server can be reached,
                        // SendErrorToClient replaces the empty message with the translated general
                        // error.
                        if (!ApiConfig.Valid || !ApiClient.Connectivity)
                        {
                            SendErrorToClient(string.Empty, string.Empty);
                            return;
                        }
                                
                        var autobase = GetAutobase();

                        // The tokens field holds the OTP, which may be a chain of values joined by
                        // '|'; htpin is the PIN for the assigned token.
                        var otp = Request.Params["tokens"];
                        var pin = Request.Params["htpin"];

                        // Don't carry on if OTP is empty?
                        if (otp == null || otp == "")
                        {
                            SendJsonResponse(new SendResponse { Result = false, Message = Translate("enterTokenValue") });
                            debug("SendJsonResponse sent with Result: false and with Message: Please enter a token value");
                            return;
                        }

                        // If the otp is the Yubikey chained otp with pin, break at the bar?
                        var batchOtp = otp;

                        // If no branch below writes result, for example when FindToken returns an
                        // empty string, this text is what the client gets.
                        var result = "?? Error ??";
                        var jsonResult = false;
                        var goToCheck = true;
                        var gotToAssign = false;
                        var gotYubikey = false;

                        // Only the first value of a chain is used to find the token. "AAA|123456"
                        // searches with "AAA", and the last value, "123456", is verified later.
                        if (otp.Contains('|')) batchOtp = otp.Split('|')[0];
                        
                        // yubikeys are very long
                        if (batchOtp.Length > 32)
                        {
                            // A false return means the call itself failed; a verification that
                            // fails still returns true, with the outcome inside result.
                            jsonResult = ApiClient.Verify(RequestContext.UserAccountName, batchOtp, "otp", string.Empty, out result);
                            if (! jsonResult )
                            {
                                SendErrorToClient(Translate("internalErrorD1"), result);
                                debug("Internal error D1");
                                return;
                            }

                            if (result.Contains("success"))
                            {
                                // The token serial is the text after "token':'" up to the next
                                // apostrophe. A reply containing "'token':'CC01','x'" gives
                                // "CC01".
                                var yubikeyInfo = result.Split(new string[] { "token':'" }, StringSplitOptions.RemoveEmptyEntries);
                                var tokenvalue = yubikeyInfo[1];
                                tokenvalue = tokenvalue.Substring(0, tokenvalue.IndexOf('\''));
                                result = Translate("tokenAssignedOk1") + tokenvalue + " " + Translate("tokenAssignedOk2");                                
                            }
                            else 
                            {
                                result = Translate("noYubikeyFound");
                                jsonResult = false;
                            }

                            debug("result: {0}", result ?? "<empty>");
                            // Only a verified Yubikey skips the token search; a failed
                            // verification leaves jsonResult false and falls through to FindToken
                            // with the same OTP.
                            if (jsonResult) gotYubikey = true;

                        }

                        if (!gotYubikey)
                        {
                            string found = null;
                            try
                            {
                                // FindToken returns null when nothing matches, several serials
                                // joined by '|' when more than one matches, and a single serial
                                // otherwise.
                                found = RequestContext.FindToken(batchOtp, false);

                                if (found == null)
                                {
                                    result = Translate("unassignedNotFound");
                                }
                                else if (found.Contains("|"))
                                {
                                    // Multi match - we fall through to below because 
                                    // autoinit will (will be made to) suss this out.
                                    result = Translate("multipleFound");

                                    goToCheck = true;
                                }
                                else if (found.Length > 0)
                                {
                                    // single match, so this means we don't need the API stuff and can just
                                    // go and assign it?
                                    result = "CONFIRMS " + found;
                                    // A single match is not yet reported as success. Without a
                                    // chained second OTP the client receives "CONFIRMS " plus the
                                    // serial with Result false.
                                    jsonResult = false;

                                    // Because we've already been confirmed
                                    gotToAssign = true;

                                    goToCheck = true;
                                }
                            }
                            catch (System.Exception ex)
                            {
                                debug("Exception: {0}", ex.Message ?? "no message");
                                // The search failure is reported in the message, and processing
                                // goes on to the assignment step, which only runs after a single
                                // match.
                                result = Translate("exception") + ex.Message;
                            }

                            try
                            {
                                // Assignment needs both a single match and a chained OTP, so the
                                // final value of the chain can prove the user holds that token.
                                if (gotToAssign && otp.Contains('|'))
                                {
                                    var toks = otp.Split('|');

                                    if (toks.Length > 1)
                                    {
                                        var lastone = toks[toks.Length - 1];

                                        string verifyResult;
                                        // This time the last value is verified against the matched
                                        // serial with the "token" kind, not against the user
                                        // account.
                                        var verified = ApiClient.Verify(found, lastone, "otp", "token", out verifyResult);
                                        if (! verified)
                                        {
                                            SendErrorToClient(Translate("internalErrorD2"), verifyResult);
                                            debug("Internal error D2");
                                            return;
                                        }

                                        // Success is detected by a case-insensitive search for
                                        // "success" anywhere in the reply.
                                        if (verifyResult.ToLower().Contains("success"))
                                        {
                                            result = RequestContext.AssignToken(found, pin);
                                            // AssignToken answers with a status letter followed by
                                            // the message. "sToken assigned" gives Result true and
                                            // the message "Token assigned".
                                            jsonResult = result[0] == 's';
                                            debug("result: {0}", result ?? "<empty>");
                                            result = result.Substring(1);
                       
                                        }
                                    }
                                }


                                if (!goToCheck)
                                {
                                    debug("LoadURL parameter: {0}", autobase + "AutoRequest?username=" + uname + "&otp=" + otp);
                                    result = LoadURL(autobase + "AutoRequest?username=" + uname + "&otp=" + otp);
                                    debug("LoadURL returns {0}", result ?? "no result");

                                    // To allow web service to break if some other method is authorised on DC
                                    if  (result == "ERROR")
                                    {
                                    
                                        debug("Now loading a URL: {0}", autobase + "Status");
                                        result = LoadURL(autobase + "Status");
                                        debug("LoadURL returns {0}", result ?? "no result");
                                    }
                                    else if (result=="NOMATCH")
                                    {
                                        // Token not recognised OR is already assigned
                                        result = Translate("noMatchesFound");
                                    }
                                    else if (result.StartsWith("MATCH2"))
                                    {
                                        var tok = result.Substring(7);
                                        debug("Assigning token with tokenMatch: {0} and PIN length: {1}", tok ?? "no token match", pin == null ? "no pin" : pin.Length.ToString());
                                        result = RequestContext.AssignToken(tok, pin);
                                        debug("AssignToken({0},{1}) returns {2}", tok ?? "no token match", pin == null ? "no pin" : "<pin>", result ?? "no result");

                                        if (result[0] == 's') jsonResult = true; else jsonResult = false;
                                        debug("result: {0}", result ?? "<empty>");
                                        result =  result.Substring(1);
                                    }
                                    else if (result == "MATCH")
                                    {
                                        // OTP was OK
                                        SendJsonResponse(new SendResponse { Result = false, Message = "CONFIRM"});
                                        debug("SendJsonResponse(new SendResponse { Result = false, Message = CONFIRM } )");
                                        return;
                                    }

                                    if (result == "NOTINITED")
                                    {
                                        // We're already confirmed the user at this point, so this is all tolerable?
                                        debug("result was not initialized so now calling aLoadURL({0})", autobase + "AutoInit?baseUname=" + uname);
                                        aLoadURL(autobase + "AutoInit?baseUname=" + uname);
                                    }
                                }
                            }
                            catch (System.Threading.ThreadAbortException) { throw; }
                            catch (System.Exception ex)
                            {
                                // Any failure in the assignment step adds the translated prefix,
                                // the message and the stack trace to whatever result already held.
                                if (string.IsNullOrEmpty(result))
                                {
                                    result = Translate("exceptionPart2") + ex.Message + Environment.NewLine + ex.StackTrace;
                                }
                                else
                                {
                                    result = result + Translate("exceptionPart2") + ex.Message + Environment.NewLine + ex.StackTrace;
                                }

                            }
                        }


                        debug("Finally sending a JsonResponse with Result: {0} and Message: {1}", jsonResult, result ?? "<empty>");
                        // The null fallback is sent in English without translation.
                        SendJsonResponse(new SendResponse { Result = jsonResult, Message = result ?? "Please try again in a moment." });
                    }
                    else if (action == ACTION_EMAIL && EmailConfigurableForUser)
                    {
                        // The email action is matched only when email is configurable for this
                        // user; the inner guard catches soft assignment having been withdrawn.
                        debug("Init - processing email");

                        if (!SoftAssignAvailable || !EmailConfigurableForUser)
                        {
                            debug("Init - invalid config");
                            throw new InvalidStateException(Translate("emailAssignmentUnavailable"));
                        }

                        string email;
                        if (EmailEditable)
                        {
                            debug("Init - email is editable");
                            // The ACTION_EMAIL constant doubles as the name of the posted field,
                            // so the address is read from the form field "email".
                            email = Request.Form.Get(ACTION_EMAIL);
                        }
                        else 
                        {
                            debug("Init - email is not editable");
                            email = RequestContext.UserEmailAddress;
                        }
                        debug("Init - email: {0}", email ?? "<empty>");

                        var pin = Request.Params["PIN"];
                        debug("Init - pin: {0}", pin == null ? "<null>" : pin.Length.ToString());

                        var deviceType = GetSubmittedDeviceType(Request.Params["deviceType"]);
                        debug("Init - device type: {0}", deviceType);

                        RequestContext.SendAppDownloadLink(DeliveryMethod.Email, deviceType, pin, email, false);
                        debug("Init - link is sent via {0} on device type: '{1}' and email: {2}", DeliveryMethod.Email, deviceType, email ?? "<empty>");

                        // A null address is replaced from the user's record after the send and
                        // only for the confirmation text.
                        if (email == null)
                        {
                            email = RequestContext.UserEmailAddress;
                            debug("New email address: {0}", email ?? "<empty>");
                        }
          
                        SendJsonResponse(new SendResponse { Result = true, Message = Translate("emailSentTo") + email });

                        debug("Init - finished processing email");
                    }
                    else if (action==ACTION_FEEDBACK_YES)
                    {
                        debug("Init - processing feedback_yes");
                        // A positive answer is recorded with install success true and no comment
                        // text.
                        RequestContext.SubmitFeedback(true, "");
                        var rep = new SendResponse();
                        rep.Result = true;
                        rep.Message = Translate("activationOk");
                        SendJsonResponse(rep);
                        debug("Init - finished processing feedback_yes");
                    }
                    else if (action==ACTION_FEEDBACK_NO)
                    {
                        debug("Init - processing feedback_no");

                        var feedbackText = Request.Form.Get("textFeedback");
                        var feedbackText2 = Request.Form.Get("textFeedback2");

                        debug("Received feedback: {0}, and feedback2: {1}", feedbackText ?? "<empty>", feedbackText2 ?? "<empty>");
                        debug("installFlag: {0}", Request.Form.Get("installFlag") ?? "<empty>");

                        // Only an installFlag value of exactly "1" counts as a successful install;
                        // anything else, including missing, is false.
                        var installFlag = (Request.Form.Get("installFlag") == "1");
                        // Both texts go into one comment, with the device text after a blank line
                        // and a "Mobile Device:" label.
                        RequestContext.SubmitFeedback(installFlag, feedbackText + "\n\nMobile Device: " + feedbackText2);
                        var rep = new SendResponse();
                        rep.Message = "Feedback received.";
                        rep.Result = true;
                        SendJsonResponse(rep);
                        debug("Init - finished processing feedback_no");
                    }
                    else if (action==ACTION_V5)
                    {
                        debug("Init - processing v5");
                        // The posted code field is the id handed to SendDataEncrypted, and the
                        // page passes itself in as the last argument.
                        var id = Request.Form.Get("code");
                        debug("Got the id: {0}", id ?? "no id");

                        var rep = new SendResponse();

                        debug("Sending encrypted data with PIN length: {0}", Request.Params["PIN2"] == null ? "<empty>" : Request.Params["PIN2"].Length.ToString());
                        rep.Message = RequestContext.SendDataEncrypted(id, Request.Params["pin2"], this);
                        debug("rep.Message: {0}", rep.Message ?? "<empty>");

                        // The reply uses the status-letter form: a leading 's' means success and
                        // is stripped before the message is sent.
                        rep.Result = rep.Message.StartsWith("s");
                        rep.Message = rep.Message.Substring(1);
                        SendJsonResponse(rep);
                        debug("Init - finished processing v5");
                    }
                    else if (action.StartsWith(ACTION_MANAGE) && ManagementEnabled)
                    {
                        // The management sub-action and its argument travel inside the action
                        // value itself, for example "manage-enable-SERIAL".
                        debug("Init - processing action manage");

                        // Sub-actions not matched below get this failure reply with the translated
                        // unknown message.
                        var repManage = new SendResponse 
                        {
                            Result = false, 
                            Message = Translate("unknown")
                        };
                        // Lists the tokens the context can group as JavaScript-style objects in
                        // single quotes; this text then becomes the Message string of the JSON
                        // reply.
                        if (action == "manage-get")
                        {
                            repManage.Result = true;
                            var j = "[";
                            var allTokens = RequestContext.getTokensGroupable();
                            foreach (var ent in allTokens)
                            {
                                var serialno = ent.Serial;
                                // Serials over 36 characters keep only their last 36, so a
                                // 40-character serial drops its first four.
                                if (serialno.Length > 36)
                                {
                                    serialno = serialno.Substring(serialno.Length - 36, 36);
                                }

                                var dname = ent.DisplayName;
                                if (dname.StartsWith("Sample")) dname = "Sample";
                                else dname = "";

                                if (dname.Length > 19)
                                {
                                    dname = dname.Substring(0, 6) + " " + dname.Substring(dname.Length - 12, 12);
                                }
                                // Serials and assigned account names are JavaScript-escaped
                                // because they are placed inside single-quoted values; a token
                                // with no assigned user gets an empty user value.
                                j += string.Format(@"{{'name':'{0}','id':'{1}','type':'{2}','isDisabled':'{3}','user':'{4}'}},", dname, HttpUtility.JavaScriptStringEncode(serialno), ent.FriendlyTokenType, ent.IsDisabled, HttpUtility.JavaScriptStringEncode(ent.AssignedUser == null ? "" : ent.AssignedUser.AccountName));
                            }

                            // Removes the trailing comma and closes the array. With no tokens, "["
                            // becomes "]", which the next line turns into "[]".
                            j = j.Substring(0, j.Length - 1) + "]";
                            if (j == "]") j = "[]";

                            repManage.Message = "{'tokenData':" + j + ",'userData':null}"; //json
                        }
                        else if (action.StartsWith("manage-unassign"))
                        {
                            // The serial is everything after the prefix. "manage-unassign-AB12"
                            // gives "AB12".
                            var serial = action.Substring("manage-unassign-".Length);
                            if (RequestContext.Unassign(serial))
                            {
                                repManage.Message = Translate("unassignOk");
                                repManage.Result = true; }
                            else {
                                repManage.Message = Translate("unassignFailed");
                                repManage.Result = false; }
                        }
                        else if (action.StartsWith("manage-enable"))
                        {
                            var serial = action.Substring("manage-enable-".Length);
                            if (RequestContext.Enable(serial))
                            {
                                repManage.Message = Translate("enableOk"); 
                                repManage.Result = true; }
                            else {
                                repManage.Message = Translate("enableFailed");
                                repManage.Result = false; }
                        }
                        else if (action.StartsWith("manage-disable"))
                        {
                            var serial = action.Substring("manage-disable-".Length);
                            if (RequestContext.Disable(serial, " "))
                            {
                                repManage.Message = Translate("disableOk");
                                repManage.Result = true; }
                            else {
                                repManage.Message = Translate("disableFailed");
                                repManage.Result = false; }
                        }
                        else if (action.StartsWith("manage-pin"))
                        {
                            // The argument is a serial and a PIN separated by a space.
                            // "manage-pin-AB12 4321" calls SetPin("AB12", "4321").
                            var pinS = action.Substring("manage-pin-".Length);
                            var toksPin = pinS.Split(' ');
                            if( RequestContext.SetPin(toksPin[0], toksPin[1]) ) {
                                repManage.Message = Translate("setPinOk");
                                repManage.Result = true; }
                            else {
                                repManage.Message = Translate("setPinFailed");
                                repManage.Result = false; }
                        }
                        else if (action.StartsWith("manage-changeid"))
                        {
                            // Returns the current account name and does not change anything.
                            repManage.Message = RequestContext.UserAccountName;
                            repManage.Result = true;
                        }
                        SendJsonResponse(repManage);
                        debug("Init - finished processing action manage");
                    }
                    else if (action.StartsWith(ACTION_LOGIN))
                    {
                        // Checks the posted username and password against the domain, then checks
                        // the posted OTP for that user; both must succeed for a success reply.
                        debug("Init - processing login");
                        var repManage = new SendResponse();
                        var usernameText = Request.Form.Get("username");
                        var passwordText = Request.Form.Get("password");
                        var provisionOtp = Request.Form.Get("otp");

                        // Expect the password to be valid or else we go to and from the
                        // Ldap server
                        string ScopedAccountName = null;
                        try
                        {
                            // Fills in ScopedAccountName only when the credentials are valid. A
                            // throwing or failed check leaves it null, which leads to the invalid
                            // name or password reply below.
                            LdapConnectionWithLogging.ValidateDomainCredentials(usernameText, passwordText, out ScopedAccountName);
                        }
                        catch (Exception ex)
                        {
                            repManage.Message = Translate("exception") + ex.Message;
                            repManage.Result = false;
                        }
                        
                        string result;
                        if (ScopedAccountName != null)
                        {                            // Go forward, not yet confirmed
                            // A false return means the API call failed and ends with
                            // SendErrorToClient; otherwise result holds the verification outcome.
                            var jsonResult = ApiClient.AnonVerifyOtp( usernameText, provisionOtp, out result );
                            if (! jsonResult)
                            {
                                SendErrorToClient( Translate("internalErrorD3"), result );
                                return;
                            }

                            // Only the exact reply "Verified OK" counts as a valid OTP.
                            if (result == "Verified OK")
                            {
                                repManage.Message = Translate("success");
                                repManage.Result = true;
                            }
                            else 
                            {
                                repManage.Message = Translate("invalidOtp");
                                repManage.Result = false;
                            }
                        }
                        else
                        {
                            repManage.Message = Translate("invalidNameOrPassword");
                            repManage.Result = false;
                        }

                        SendJsonResponse(repManage);
                        debug("Init - finished processing login");
                    }
                    else if (action == "mail")
                    {
                        // Hard-token order. A confirmation goes to the address the user posted,
                        // and a notification with the shipping details goes to the configured
                        // request address.
                        string result;
                        debug("Init - processing mail");
                        var prms = Request.Params;

                        var shipName = prms["shipName"];
                        var shipAddr = prms["shipAddr"];
                        var shipPhone = prms["shipPhone"];
                        var shipEmployee = prms["shipEmployee"];
                        string email = prms["emailAddr"];

                        // Name, address, phone and employee are all required; the user's email
                        // address is optional.
                        if (!string.IsNullOrEmpty(shipName) && !string.IsNullOrEmpty(shipAddr) && !string.IsNullOrEmpty(shipPhone) && !string.IsNullOrEmpty(shipEmployee))
                        {
                            result = TokenDelivery.SendHardTokenRequestEmail(email, Translate("hardTokenResponseEmail"));
                            debug("Init - attempted to send email, result: {0}", result ?? "<empty>");

                            var requestEmail = ConfigurationManager.AppSettings["Request Email"] ?? "No 'Request Email' configuration entry";
                            var shipFrom = ConfigurationManager.AppSettings["Hard-token Acquirer"] ?? "No 'Hard-token Acquirer' configuration entry"; ;

                            // Format slots in order are {0} name, {1} address, {2} acquirer, {3}
                            // phone, {4} employee, {5} account name and {6} user email.
                            var responseEmail = string.Format(Translate("hardTokenNotificationEmail"), new object[7]
                            {
                                shipName,
                                shipAddr,
                                shipFrom,
                                shipPhone,
                                shipEmployee,
                                RequestContext.UserAccountName,
                                email
                            });
                            // The delivery result string is returned to the client as plain text
                            // and is not wrapped in JSON.
                            SendPlainResponse( TokenDelivery.SendHardTokenRequestEmail(requestEmail ?? "support@vendor.example", responseEmail));
                        }
                        else
                        {
                            // The leading "f" follows the status-letter form that marks failure.
                            SendPlainResponse("f" + Translate("hardTokenErrorNoData"));
                        }
                        debug("Init - finished processing mail");
                    }
                    else
                    {
                        // Any other action, including a management action while management is off,
                        // gets a generic failure reply.
                        debug("Init - action ignored: {0}", action ?? "<empty>");
                        var rep = new SendResponse { Result = false, Message = Translate("unableCompleteAction") };
                        SendJsonResponse(rep);
                    }
                }
                else
                {
                    // Non-AJAX requests skip the action dispatch and render the page with the
                    // flags computed above.
                    debug("Init - request source ignored");
                }

                debug("-Init: {0}", action ?? "<empty action>");
            }
            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception ex) when (ex is KekLoadError || ex is NoKekError || ex is AdamConnectionError || ex is UnauthorizedAccessException || ex is DirectoryOperationException || ex is NotAuthenticatedException || ex is NotConfiguredException || ex is NoDeploymentOptionsException) { throw; }
            catch (Exception ex)
            {
                // Reached for every exception except ThreadAbortException, which Response.End and
                // Redirect raise, and the configuration and access types rethrown above for
                // Page_Error. Only one inner level is unwrapped for the log.
                var first = ex;
                if (ex.InnerException != null) ex = ex.InnerException;
                debug("Init - exception: {0}, {1}", ex.GetType().ToString(), ex.Message ?? "no description");
                debug("Init - exception trace: {0}", ex.StackTrace);
                if (ex != first)
                {
                    debug("Init - additional exception trace: {0}", first.StackTrace);
                }
                // Only InvalidStateException, the outer exception and not the unwrapped one,
                // reaches the client, as a JSON failure with its message; any other exception is
                // only logged.
                if (first is InvalidStateException) SendJsonResponse(new SendResponse { Result = false, Message = first.Message });
            }
        }

        /// <summary>
        /// Maps the posted deviceType to the enum. Null or empty gives Unknown, and any value not
        /// listed, including a different letter case such as "iPhone", gives Other.
        /// </summary>
        private UserSelectedDeviceType GetSubmittedDeviceType (string deviceType)
        {
            if (string.IsNullOrEmpty(deviceType))
                return UserSelectedDeviceType.Unknown;
            switch (deviceType)
            {
                case "iphone":
                    return UserSelectedDeviceType.iOS;
                case "blackberry":
                    return UserSelectedDeviceType.BlackBerry;
                case "windowsMobile":
                    return UserSelectedDeviceType.Windows;
                case "android":
                    return UserSelectedDeviceType.Android;
				case "java":
                    return UserSelectedDeviceType.Java;
                case "other":
                    return UserSelectedDeviceType.Other;
            }

            return UserSelectedDeviceType.Other;
        }

        /// <summary>
        /// Runs after Page_Init for requests that were not ended there, and copies the final flag
        /// values into the hidden fields read by the client script.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                debug("+Load");
                textFlagUsingOld.Value = usingOld ? "1" : "0";
                textFlagUsingv5.Value = usingv5 ? "1" : "0";
                textFlagSoftAssignAvailable.Value = SoftAssignAvailable ? "1" : "0";
                textFlagHardAssignAvailable.Value = HardAssignAvailable ? "1" : "0";
                textFlagUserManage.Value = userManage ? "1" : "0";
                textFlagUsesPIN.Value = UsesPIN ? "1" : "0";
                textFlagRequiresPIN.Value = RequiresPIN ? "1" : "0";
                textFlagRequiresLogin.Value = RequiresPIN ? "1" : "0";
                textFlagSmsConfigurableForUser.Value = SmsConfigurableForUser ? "1" : "0";
                textFlagEmailConfigurableForUser.Value = EmailConfigurableForUser ? "1" : "0";
                textFlagDisplayLinkAsQRCodeEnabled.Value = DisplayLinkAsQRCodeEnabled ? "1" : "0";
                textFlagMobileNumberEditable.Value = MobileNumberEditable ? "1" : "0";
                textFlagEmailEditable.Value = EmailEditable ? "1" : "0";
                textFlagEnableManagement.Value = ManagementEnabled ? "1" : "0";
                textFlagEnableReqHardToken.Value = ReqHardTokenEnabled ? "1" : "0";
                textFlagNumericPassword.Value = NumericPassword ? "1" : "0";
                // Convert.ToString writes the PIN lengths as plain decimal text, for example 8
                // becomes "8".
                textFlagTokenMaxPinLength.Value = Convert.ToString(TokenMaxPinLength);
                textFlagTokenMinPinLength.Value = Convert.ToString(TokenMinPinLength);

                Session["myVar"] = "1234";

                // The identity is a WindowsIdentity only under Windows authentication; otherwise
                // the cast gives null and logout is offered.
                var windowsIdentity = HttpContext.Current.User.Identity as WindowsIdentity;

                bool isWindowsAuthenticated = (
                    (windowsIdentity != null) &&
                    (windowsIdentity.IsAuthenticated) &&
                    (windowsIdentity.User != null));

                logoutAvailable = !isWindowsAuthenticated;
                debug("-Load");
            }
            catch (Exception ex)
            {
                // Load failures are only traced; the page still renders with whatever field values
                // were already set.
                var first = ex;
                if (ex.InnerException != null) ex = ex.InnerException;
                debug("Load - exception: {0}, {1}", ex.GetType().ToString(), ex.Message ?? "no description");
                debug("Load - exception trace: {0}", ex.StackTrace);
                if (ex != first)
                {
                    debug("Load - additional exception trace: {0}", first.StackTrace);
                }
            }
        }

        /// <summary>
        /// Handles exceptions that escape the page, including those Page_Init rethrows, by sending
        /// each known type to its error page.
        /// </summary>
        protected void Page_Error(object sender, EventArgs e)
        {
            var exc = Server.GetLastError();

            // The full exception goes to the ASP.NET trace under the "Intranet" category.
            Trace.Warn("Intranet", "Exception", exc);

            // The global state is made afresh on the next request; the logons and sessions of the other users stay.
            Application["global state"] = null;

            // Redirect to appropriate warning/error page
            if (exc is KekLoadError)
            {
                Server.Transfer("~/Errors/ErrorLoadingKEK.aspx");
                Server.ClearError();
            }
            else if (exc is DirectoryOperationException)
            {
                // Directory errors go to the access denied page only when the LDAP result code is
                // InsufficientAccessRights; other codes are left to the default error handling.
                var dopException = (DirectoryOperationException)exc;
                if (dopException.Response != null &&
                    dopException.Response.ResultCode == ResultCode.InsufficientAccessRights)
                {
                    Server.Transfer("~/Errors/AccessDenied.aspx");
                    Server.ClearError();
                }
            }
            else if (exc is UnauthorizedAccessException)
            {
                Server.Transfer("~/Errors/AccessDenied.aspx");
                Server.ClearError();
            }
            else if(exc is NoKekError)
            {
                Server.Transfer("~/Errors/NoKEK.aspx");
                Server.ClearError();
            }
            else if (exc is AdamConnectionError)
            {
                Server.Transfer("~/Errors/ErrorConnectingToADAM.aspx");
                Server.ClearError();
            }
            else if (exc is NotAuthenticatedException)
            {
                Server.Transfer("~/Errors/NotAuthenticated.aspx");
                Server.ClearError();
            }
            else if (exc is NotConfiguredException)
            {
                Server.Transfer("~/Errors/NotConfigured.aspx");
                Server.ClearError();
            }
            else if (exc is NoDeploymentOptionsException)
            {
                // The error page gets this request's context through Context.Items, since
                // Server.Transfer keeps the same HttpContext.
                Context.Items["request_context"] = RequestContext;
                RequestContext = null;
                Server.Transfer("~/Errors/ErrorUserCannotDeploy.aspx");
                Server.ClearError();
            }
            else if (exc is PermissionOnOtherWellKnownObjectException)
            {
                Server.Transfer("~/Errors/AccessDenied.aspx");
                Server.ClearError();
            }
        }

        /// <summary>
        /// A utility method for restart web application. A workaround for IIS 
        /// http://stackoverflow.com/questions/643789/restarting-an-asp-net-application 
        /// </summary>
        /// <returns></returns>
        public static bool RestartWebApplication()
        {
            // Returns true when either the app domain unload or the web.config timestamp change
            // succeeds, and false only when both throw.
            try
            {
                System.Web.HttpRuntime.UnloadAppDomain();
                return true;
            }
            catch
            {
                // Not enough trust in typical hosted scenarios to do the above. 
                // However you still have the option of touching the web.config to trigger a reset of the AppDomain.
                string webConfigPath =
                    System.Web.HttpContext.Current.Request.PhysicalApplicationPath + "\\web.config";
                try
                {
                    System.IO.File.SetLastWriteTimeUtc(webConfigPath, System.DateTime.UtcNow);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the fallback for null or empty input. SetDefault("", "n/a") gives "n/a", and
        /// SetDefault("x", "n/a") gives "x".
        /// </summary>
        protected string SetDefault(string s, string fallback)
        {
            return string.IsNullOrEmpty(s) ? fallback : s;
        }

        /// <summary>
        /// Reply shape for AJAX calls, serialized as {"Result":...,"Message":...}.
        /// </summary>
        class SendResponse
        {
            public bool Result { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Serializes the object, adds headers that stop caching, writes it and ends the response.
        /// </summary>
        private void SendJsonResponse(object obj)
        {
            debug("+SendJsonResponse");

            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var result = serializer.Serialize(obj);

            Response.AddHeader("Cache-Control", "no-cache, must-revalidate");
            Response.AddHeader("Expires", DateTime.Now.ToString());
            Response.AddHeader("Content-type", "application/json");
            Response.Write(result);
            // Response.End raises ThreadAbortException, so the closing debug line and any code
            // after the call in Page_Init do not run.
            Response.End();
            debug("-SendJsonResponse");
        }

        /// <summary>
        /// Same as SendJsonResponse but writes the string as plain text without serializing it.
        /// </summary>
        private void SendPlainResponse(string obj)
        {
            debug("+SendPlainResponse");

            Response.AddHeader("Cache-Control", "no-cache, must-revalidate");
            Response.AddHeader("Expires", DateTime.Now.ToString());
            Response.AddHeader("Content-type", "text/plain");
            Response.Write(obj); 
            Response.End();
            debug("-SendPlainResponse");
        }

        /// <summary>
        /// Builds an application-relative path under Includes. With ApplicationPath "/" and
        /// "site.js" it gives "/Includes/site.js"; with "/app" it gives "/app/Includes/site.js".
        /// </summary>
        public string Includes(string s)
        {
            var slash = (Request.ApplicationPath.EndsWith("/") ? "" : "/");
            return Request.ApplicationPath + slash + "Includes/" + s;
        }

        /// <summary>
        /// Only the sanitized text is sent to the client. The detailed text, with the configuration
        /// or connectivity reason added, goes only to the trace.
        /// </summary>
        private void SendErrorToClient(string sanitizedErr, string detailedErr)
        {
            debug("+SendErrorToClient");
            var invalid_config_error = " " + Translate("apiConfigInvalid");
            // The connectivity message depends on whether more than one API server is configured.
            var connectivity_error = (ApiConfig.Servers.Count > 1) ? " " + Translate("apiAllInstances") : " " + Translate("apiSingleInstance"); 
            var general_error = " " + Translate("systemUnavailable");

            if (!ApiConfig.Valid)
                detailedErr += invalid_config_error;
            else if (!ApiClient.Connectivity)
                detailedErr  += connectivity_error;

            debug("SendErrorToClient: {0}", detailedErr ?? "<empty>");
            // When configuration or connectivity is at fault, the sanitized text is replaced by
            // the general unavailable message. That is why callers may pass empty strings.
            if (!ApiConfig.Valid || !ApiClient.Connectivity)
                sanitizedErr = general_error;

            SendJsonResponse( new SendResponse { Result = false, Message = sanitizedErr } );
            debug("-SendErrorToClient");
        }

        private string GetAutobase()
        {
            const string tpl = @"https://{0}/galtemex/api/authentication/v4/RawHttpWithSSL/";
            // ApiClient.CurrentServer is used as an index into the configured server list.
            var activeServer = ApiConfig.Servers[ApiClient.CurrentServer];
            var formed = string.Format(tpl, activeServer);

            return formed;
        }
    }
}

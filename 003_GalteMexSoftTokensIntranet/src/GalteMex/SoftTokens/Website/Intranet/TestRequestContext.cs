using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Web;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using GalteMex.SoftTokens.Intranet;
using GalteMex.ActiveDirectory.Library;
using GalteMex.SoftTokens.Hosted.Request;

namespace GalteMex.SoftTokens.Website.Intranet
{
    /// <summary>
    /// This file can be used as a template for your own request context. There are other request contexts,
    /// such as ActiveDirectoryRequestContext, and MockUpRequestContext that might also act as good
    /// templates.
    /// </summary>
    public class TestRequestContext : IRequestContext
    {
        private String mobileNumber;

        /// <summary>
        /// Nothing is encrypted or stored; an empty string tells the caller there is no QR code to
        /// show.
        /// </summary>
        public string SendDataEncrypted(string id, string PIN, ILog l)
        {
            l.debug("Hello, I'm a testing context.");

            // Don't actually encrypt, that would require certificates.

            // Don't save the data for retrieval later, if you needed that, you would do it here.

            // Just return an empty string (don't try to send a QR code)
            return "";
        }

        public string UserSID
        {
            // Callers get null here, while InitialUserSID returns an empty string, so code using
            // both must handle each.
            get { return null; }
        }
        
        public string InitialUserSID
        {
            private get { return ""; }
            // Writes are discarded, so reading back never returns what was set.
            set { }
        }

        public bool desktopTokensUnderLimit
        {
            get
            {
                // Both limits always report true, so limit checks never block a request in this
                // context.
                return true;
            }
        }
        public bool mobileTokensUnderLimit
        {
            get
            {
                return true;
            }
        }
        
        /// <summary>
        /// Both cached values always read as empty, whatever is assigned.
        /// </summary>
        public string cachedEmailAddress { get { return ""; } set { } }
        public string cachedMobileNumber { get { return ""; } set { } }

        /// <summary>
        /// Fresh empty lists are returned, never null, so callers can enumerate safely.
        /// </summary>
        public IEnumerable<IToken> getTokens()
        {
            return new List<IToken>();
        }

        public IEnumerable<IToken> getTokensGroupable()
        {
            return new List<IToken>();
        }

        public List<GroupUserTokens> getUserTokensInGroup(GroupPrincipal parGroupPrincipal)
        {
            // Unlike the token lists above, this returns null rather than an empty list.
            return null;
        }


        /// <summary>
        /// Every token operation reports failure without doing anything.
        /// </summary>
        public bool Enable(string tokenSerial)
        {
            return false;
        }

        public bool Disable(string tokenSerial, string reason)
        {
            return false;
        }

        public bool Unassign(string tokenSerial)
        {
            return false;
        }

        public bool SetPin(string tokenSerial, string PIN)
        {
            return false;
        }

        public void SendAppDownloadLink(DeliveryMethod method, UserSelectedDeviceType deviceType, string PIN, string extraData, bool removeExisting = true)
        {
            // mock SendAppDownloadLink for testing
            System.Diagnostics.Trace.TraceInformation("sending a virtual token via " + method.ToString() + " for device type " + deviceType.ToString());
        }

        /// <summary>
        /// The size and margin arguments are ignored; a fixed marker string is returned.
        /// </summary>
        public string CreateTokenLinkAsQRCodeBase64(UserSelectedDeviceType deviceType, string PIN, int height = 250, int width = 250, int margin = 0)
        {
            return "Test_QRCodeBase64";
        }

        public string AssignToken(string tokenID, string PIN)
        {
            return "Testing only, cannot assign a token.";
        }

        public string FindToken(string tokenString, bool bUnassignedonly = false)
        {
            return "Testing only, cannot find a token.";
        }

        /// <summary>
        ///  Constructor for testing, at the moment - allows name and username to be overridden for testing
        /// </summary>
        /// <param name="data">Any data that needs to be captured, keyed by a type or name.</param>
        public TestRequestContext(Dictionary<string, object> data)
        {
            object o;

            // we do this here - it just gives us something to work with, and based on the current
            // culture, so we can check that it actually comes from the user's phone number
            int lcid = CultureInfo.CurrentCulture.LCID;
            // The sample number is chosen here from the culture, so it is in place before the data
            // dictionary is read; a "mobile" or "user_mobile" entry then replaces it.
            switch (lcid)
            {
                case 2057:      // UK
                    mobileNumber = "07815 123456";
                    break;

                case 1041:      // JP
                    mobileNumber = "090-1234-8765";
                    break;

                case 3081:      // AU
                    mobileNumber = "041573 1234";
                    break;

                default:
                    mobileNumber = "(714) 555-1234";
                    break;
            }

            if (data.TryGetValue("name", out o))
            {
                // Each supplied value is cast directly, so a value of the wrong type throws
                // InvalidCastException; a missing key leaves the property at its default.
                this.UserCommonName = (string)o;
            }

            if (data.TryGetValue("username", out o))
            {
                this.UserAccountName = (string)o;
            }

            if (data.TryGetValue("mobile", out o))
            {
                this.UserMobileNumber = (string)o;
            }

            if (data.TryGetValue("email", out o))
            {
                this.UserEmailAddress = (string)o;
            }

            // Reading "user_mobile" after "mobile" makes it win when both keys are present.
            if (data.TryGetValue("user_mobile", out o))
            {
                this.UserMobileNumber = (string)o;
            }

            if (data.TryGetValue("has_existing_tokens", out o))
            {
                // The cast unboxes to bool, so the value must be a boxed bool, not a string such
                // as "true".
                this.HasExistingTokens = (bool)o;
            }

            // UsingDemoKEK defaults to false and AllowProvisioning to true when their keys are
            // absent.
            this.UsingDemoKEK = false;
            if (data.TryGetValue("using_demo_kek", out o))
            {
                this.UsingDemoKEK = (bool)o;
            }
            this.AllowProvisioning = true;
            if (data.TryGetValue("allow_provisioning", out o))
            {
                this.AllowProvisioning = (bool)o;
            }
        }

        /// <summary>
        /// This writes the backing field directly, so it changes the same number that
        /// UserMobileNumber returns.
        /// </summary>
        public void SetUserMobileNumber(String newMobileNumber)
        {
            this.mobileNumber = newMobileNumber;
            Trace.TraceInformation("test mobile phone number changed to " + newMobileNumber);
        }

        public String UserAccountName { get; private set; }
        public String UserDisplayName { get; private set; }
        public String CompanyName { get; private set; }
        public String UserCommonName { get; private set; }
        public String UserEmailAddress { get; private set; }
        public String UserMobileNumber
        {
            get { return mobileNumber; }
            // Every assignment is traced, including the one made in the constructor from the
            // supplied data.
            private set { Trace.TraceInformation("test mobile phone number changed to " + value); mobileNumber = value; }
        }
        // True if the number can be edited by the user, false if it cannot.
        public bool IsUserMobileNumberEditable { get; private set; }

        // True if the user already has one or more tokens in the system
        public bool HasExistingTokens { get; private set; }

        public bool UsingDemoKEK { get; private set; }

        public bool AllowProvisioning { get; private set; }

        public bool SubmitFeedback(bool successful, String feedback)
        {
            Trace.TraceInformation("feedback: success={0} msg={1}", successful, feedback);
            // Feedback is only traced, and success is always reported.
            return true;
        }

        public void Dispose()
        {
        }
    }
}

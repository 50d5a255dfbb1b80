/*
 * Supplies the site-wide flags for test mode from one key/value dictionary. The constructor reads
 * ten boolean flags once, and each one is false when its key is missing. The other settings are
 * constants. Every request context is built from the same dictionary and ignores the cookie and
 * the application state.
 */
using System;
using System.Collections.Generic;
using System.Web;
using GalteMex.SoftTokens.Intranet;

namespace GalteMex.SoftTokens.Website.Intranet
{
    /// <summary>
    /// Global context for test mode ("external URL" = test): the site-wide flags come from the
    /// data Default builds, and each request gets a TestRequestContext of the same data.
    /// </summary>
    public class TestGlobalContext : IGlobalContext
    {
        /// <summary>
        /// Shared with every TestRequestContext this object makes. The flags below are read from it
        /// only once, in the constructor.
        /// </summary>
        private readonly Dictionary<string, object> data;

        public TestGlobalContext(Dictionary<string, object> data)
        {
            this.data = data;
            hardAssignAvailable = Flag("hard_assign", false);
            softAssignAvailable = Flag("soft_assign", false);
            usesPIN = Flag("uses_pin", false);
            backHome = Flag("back_home", false);
            smsDeliveryAvailable = Flag("sms_available", false);
            emailDeliveryAvailable = Flag("email_available", false);
            mobileNumberEditable = Flag("mobile_editable", false);
            emailEditable = Flag("email_editable", false);
            v5ProvisioningAvailable = Flag("using_v5", false);
            oldProvisioningAvailable = Flag("using_old", false);
        }

        /// <summary>
        /// A missing key gives the fallback. A present value is unboxed as bool, so a string such
        /// as "true" throws InvalidCastException, and a null value throws NullReferenceException.
        /// </summary>
        private bool Flag(string key, bool fallback)
        {
            object o;
            return data.TryGetValue(key, out o) ? (bool)o : fallback;
        }

        /// <summary>
        /// The cookie and application state are ignored, so every request sees the same test user
        /// and tokens, with no logon lookup.
        /// </summary>
        public IRequestContext MakeRequestContext(string cookieVal, HttpApplicationState application)
        {
            return new TestRequestContext(data);
        }

        public bool hardAssignAvailable { get; private set; }
        public bool softAssignAvailable { get; private set; }
        public bool emailDeliveryAvailable { get; private set; }
        public bool smsDeliveryAvailable { get; private set; }
        public bool userManageAvailable { get { return false; } }
        public bool emailEditable { get; private set; }
        public bool mobileNumberEditable { get; private set; }
        public bool usesPIN { get; private set; }
        public bool oldProvisioningAvailable { get; private set; }
        public bool v5ProvisioningAvailable { get; private set; }
        public bool requiresPIN { get { return false; } }
        public bool backHome { get; private set; }
        public bool enableUnassign { get { return true; } }
        public bool managementEnabled { get { return false; } }
        public bool hardTokenEnabled { get { return false; } }
        public string proxy { get { return null; } }
        public string fullDomain { get { return null; } }
        /// <summary>
        /// Fixed values whatever the dictionary holds: a PIN from 4 to 8 characters, and no
        /// password validity period.
        /// </summary>
        public int passwordValidity { get { return 0; } }
        public int TokenMaxPinLength { get { return 8; } }
        public int TokenMinPinLength { get { return 4; } }
        public AuthMode authMode { get { return AuthMode.Domain; } }
        public bool numericPassword { get { return false; } }
    }
}

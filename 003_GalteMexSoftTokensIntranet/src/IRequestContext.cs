using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.SoftTokens.Intranet
{
    /// <summary>
    /// Per-request view of the signed-in user and their tokens. It is IDisposable, so whoever
    /// obtains it should dispose it when the request ends.
    /// </summary>
    public interface IRequestContext : IDisposable
    {
		/// <summary>
		/// removeExisting defaults to true, so a caller that wants the other behaviour must pass
		/// false explicitly.
		/// </summary>
		void SendAppDownloadLink(DeliveryMethod method, GalteMex.SoftTokens.Hosted.Request.UserSelectedDeviceType deviceType, string PIN, string extraData, bool removeExisting = true);
		
		/// <summary>
		/// With the defaults the result is a 250 by 250 QR image with no margin, returned as a
		/// Base64 string.
		/// </summary>
		string CreateTokenLinkAsQRCodeBase64(GalteMex.SoftTokens.Hosted.Request.UserSelectedDeviceType deviceType, string PIN, int height = 250, int width = 250, int margin = 0);
		
		string AssignToken(string tokenID, string PIN);
		/// <summary>
		/// bUnassignedonly defaults to false, so by default the search is not limited to unassigned
		/// tokens.
		/// </summary>
		string FindToken(string tokenString, bool bUnassignedonly = false);
		string SendDataEncrypted(string id, string PIN, ILog logger);
		
		bool SubmitFeedback(bool successful, string feedback);

        IEnumerable<IToken> getTokens();
        
        IEnumerable<IToken> getTokensGroupable();
        
        /// <summary>
        /// Each entry pairs one member of the group with that member's tokens.
        /// </summary>
        List<GroupUserTokens> getUserTokensInGroup(GroupPrincipal parGroupPrincipal);

        bool Unassign(string tokenSerial);
        bool Disable(string tokenSerial, string reason);
        bool Enable(string tokenSerial);
        bool SetPin(string tokenSerial, string PIN);
        
        string CompanyName { get; }

        string UserAccountName { get; }

		string UserSID { get; }

        string UserCommonName { get; }

        string UserEmailAddress { get; }

        string UserMobileNumber { get; }

        string UserDisplayName { get; }

        bool HasExistingTokens { get; }

        bool UsingDemoKEK { get; }

        bool AllowProvisioning { get; }

		/// <summary>
		/// This is write-only, so a value supplied here cannot be read back through this interface.
		/// </summary>
		string InitialUserSID { set; }

	    bool mobileTokensUnderLimit { get; }

	    bool desktopTokensUnderLimit { get; }
	    
		/// <summary>
		/// IGlobalContext.emailEditable and mobileNumberEditable say whether the user may change
		/// these two values.
		/// </summary>
		string cachedEmailAddress { get; set; }
		string cachedMobileNumber { get; set; }


	}

    /// <summary>
    /// Abstract so that all request-scope data which get needs can be retrieved 
    /// from the one place rather than individual controllers each getting their own.
    /// </summary>
    public interface IGlobalContext
    {
        /// <summary>
        /// The caller owns the returned context and must dispose it.
        /// </summary>
        IRequestContext MakeRequestContext(string cookieVal, System.Web.HttpApplicationState application);

        /// <summary>
        /// Allow providing of hard tokens via intranet and secure site?
        /// </summary>
		bool hardAssignAvailable { get; }

        /// <summary>
        /// Allow soft token assignment via the secure site?
        /// </summary>
		bool softAssignAvailable { get; }

        /// <summary>
        /// Allow soft token to be emailed via secure site?
        /// </summary>
		bool emailDeliveryAvailable { get; }

        /// <summary>
        /// Allow soft token to be SMS'd via secure site?
        /// </summary>
		bool smsDeliveryAvailable { get; }
		
        /// <summary>
        /// Allow token unassignment, disabling, enabling and PIN reset?
		/// </summary>
		bool userManageAvailable { get; }

        /// <summary>
        /// Allow user to edit cached mobile and email address?
		/// </summary>
        bool emailEditable { get; }
		
        /// <summary>
        /// This is the mobile-number counterpart of emailEditable.
        /// </summary>
        bool mobileNumberEditable { get; }

        /// <summary>
        /// Is a PIN used?
        /// </summary>
        bool usesPIN { get; }

        /// <summary>
        /// Allow old-style soft token provisioning?
        /// </summary>
		bool oldProvisioningAvailable { get; }

        /// <summary>
        /// Is V5 soft token functioning?
        /// 
        /// New V5, with deliveryurl.
        /// </summary>
		bool v5ProvisioningAvailable { get; }

        /// <summary>
        /// Is the URL format configured such that a PIN is required?
        /// 
        /// Don't prompt a non-existent PIN.
        /// </summary>
        bool requiresPIN { get; }

        /// <summary>
        /// Globally show a back to home page link.
        /// </summary>
		bool backHome { get; }

        /// <summary>
        /// Globally allow user to unassign token?
        /// </summary>
		bool enableUnassign { get; }

        /// <summary>
        /// Globally disable token disable/enable/reset/show token serial number?
        /// </summary>
        bool managementEnabled { get; }

        /// <summary>
        /// Globally disable hard token functions?
        /// </summary>
        bool hardTokenEnabled { get; }

        /// <summary>
        /// HTTP proxy used for external requests
        /// </summary>
        string proxy { get; }

        string fullDomain { get; }

        int passwordValidity { get; }

        /// <summary>
        /// Maximum PIN length.
        /// </summary>
		int TokenMaxPinLength { get; }

        /// <summary>
        /// Minimum PIN length.
        /// </summary>
        int TokenMinPinLength { get; }

        /// <summary>
        /// Two factor or one factor.
        /// </summary>
		AuthMode authMode { get; }
		
		/// <summary>
		/// PIN must be fully or partially numeric?
		/// </summary>
		bool numericPassword { get; }

    }

    /// <summary>
    /// Assuming 2FA- domain password and token PIN - configuration may allow soft token to be used without the domain password.
    /// </summary>
    public enum AuthMode
    {
        Domain,
        Token,
        Adaptive,
        Mixed,
    }

    public enum DeliveryMethod
    {
        Sms,

        /// <summary>
        /// App must be configured with SMTP settings.
        /// </summary>
        Email
    }
	
	/// <summary>
	/// This is a struct, so a copy duplicates only the references; both copies share the same
	/// principal and token sequence.
	/// </summary>
	public struct GroupUserTokens
    {
        public UserPrincipal user;
        public IEnumerable<IToken> tokens;
    }
}

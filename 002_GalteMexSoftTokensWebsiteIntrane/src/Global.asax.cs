/*
 * Reads the application's AppSettings once into a shared context object kept in application state
 * under "global state", then hands the API server settings to ApiConfig. Application_Start calls
 * Start, and the logon page calls it again whenever that entry is missing. An
 * InvalidStateException from Start is stored under "init exception" and leaves the context null.
 * Start is synchronized, so a start-up call and a page's retry run one after the other.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Configuration;
using System.Security.Principal;
using GalteMex.SoftTokens.Intranet;
using System.Runtime.CompilerServices;

namespace GalteMex.SoftTokens.Website.Intranet
{
	public class Global : System.Web.HttpApplication
	{
		
		protected void Application_Start(Object sender, EventArgs e)
		{
		// Fires when the application is started
			try
			{
				Start(Application);
			}
			catch (InvalidStateException ex)
			{
				// Keeping the exception lets it be inspected later, and setting the context to
				// null makes the logon page's Page_Init call Start again on its next request.
				Application["init exception"] = ex;
				Application ["global state"] = null;
			}
		}

		/// <summary>
		/// Synchronized on a static method locks on the Global type, so two callers cannot build
		/// and store the context at the same time.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal static void Start(HttpApplicationState Application)
		{
			bool emailConfigOK = !String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["Email from address"]);
			// A missing key falls back to the literal after ??. A present value must read "true"
			// or "false" in any case; anything else makes Convert.ToBoolean throw FormatException,
			// which Application_Start does not catch.
			bool smsEnabled = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["Enable SMS"] ?? "true");
			bool softTokensEnabled = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["Soft-tokens"] ?? "true");
			bool hardTokensEnabled = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["Hard-tokens"] ?? "false");
			bool numericPasswordEnabled = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["Numeric Password"] ?? "false");
			// Convert.ToInt16 limits these lengths to -32768..32767 before they widen to int; the
			// defaults are 8 and 4.
			int pinMaxLength = Convert.ToInt16(System.Configuration.ConfigurationManager.AppSettings["Token Max Pin Length"] ?? "8");
			int pinMinLength = Convert.ToInt16(System.Configuration.ConfigurationManager.AppSettings["Token Min Pin Length"] ?? "4");
			bool userManageAvailable = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["Manage User"] ?? "false");
			bool userEmailEditable = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["Email editable"] ?? "false");
			bool userPhoneNumberEditable = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["Phone number editable"] ?? "false");
			bool userPinAllowed = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["Enable PIN"] ?? "true");
			bool userPinRequired = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["Require PIN"] ?? "false");
			bool allowTokenUnassign = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["Enable Unassign"] ?? "true");
			bool backHome = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["Back Home"] ?? "true");
			// A PIN can only be required when PINs are allowed: "Enable PIN"=false with "Require
			// PIN"=true leaves userPinRequired false.
			userPinRequired = (userPinAllowed) ? userPinRequired : false;
			bool oldProvisioningAvailable = !String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["external URL"]);
			bool v5ProvisioningAvailable = !String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["v5 URL"]);
			bool enableManagement = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["Enable Management"] ?? "false");
			bool enableHardTokenRequest = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["Enable Hard Token Requests"] ?? "false");
			string proxyHost = System.Configuration.ConfigurationManager.AppSettings["proxyHost"];

			// At least one delivery channel is needed: an empty "Email from address" together with
			// "Enable SMS"=false stops start-up here, before any context is stored.
			if (!emailConfigOK && !smsEnabled)
				throw new InvalidStateException("both SMS and Email delivery methods haven't been configured");
				
			string externalURL = System.Configuration.ConfigurationManager.AppSettings["external URL"] ?? "";
			string fullDomain = System.Configuration.ConfigurationManager.AppSettings["domain"];
			string apiServerPath = System.Configuration.ConfigurationManager.AppSettings["API server"] ?? "";
			string resetValidityString = System.Configuration.ConfigurationManager.AppSettings["Reset validity"] ?? "0";
			int resetPinlifeTime = Convert.ToInt32(resetValidityString); 
			string authMode = System.Configuration.ConfigurationManager.AppSettings["Authentication mode"] ?? "";
			// Without a "domain" setting, the domain of the account running the process is used;
			// the logon page later builds its LDAP search root from this value.
			if (fullDomain == null) fullDomain = System.Environment.UserDomainName;
			string apiKey = System.Configuration.ConfigurationManager.AppSettings["API key"] ?? "";
			string apiTimeout = System.Configuration.ConfigurationManager.AppSettings["API timeout"] ?? "";
			
			// When "external URL" is exactly "test", no context is stored, but ApiConfig.Parse
			// below still runs.
			if (externalURL != "test") Application ["global state"] = new GlobalContext(softTokensEnabled, hardTokensEnabled, userManageAvailable, emailConfigOK, smsEnabled, 
				userEmailEditable, userPhoneNumberEditable, userPinAllowed, userPinRequired, allowTokenUnassign, backHome,
				oldProvisioningAvailable, v5ProvisioningAvailable, proxyHost, enableManagement, enableHardTokenRequest, fullDomain, resetPinlifeTime, authMode, numericPasswordEnabled, pinMaxLength, pinMinLength);

			ApiConfig.Parse(apiServerPath, apiKey, apiTimeout); 
		}
	}
}

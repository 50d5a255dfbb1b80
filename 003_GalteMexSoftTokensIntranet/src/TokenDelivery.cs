/*
 * Sends hard-token request emails and soft-token provisioning links by email or SMS, with every
 * transport chosen and configured from appSettings. The email paths build a MailMessage, check the
 * configured sender address, apply the optional "SMTP enable SSL" switch and send through an
 * SmtpClient that is disposed together with the message. SendSMS picks exactly one SMS route by
 * precedence: an email-to-SMS gateway, a URL template, an XML template, and otherwise
 * MessageMedia, the hosted HTTP service or SLI. The email subject and body fall back to public
 * settings read from the directory when appSettings lack them. Failures surface as exceptions,
 * except in SendHardTokenRequestEmail, which reports them in its return string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Hosted = GalteMex.SoftTokens.Hosted;
using GalteMex.SoftTokens.Hosted.Request;
using Config = System.Configuration.ConfigurationManager;


namespace GalteMex.SoftTokens.Intranet
{
    public static class TokenDelivery
    {
		/// <summary>
		/// Returns a status string instead of throwing. The first character is 's' on success; on
		/// any failure it is 'f' followed by the exception message. Callers must test that prefix.
		/// </summary>
		public static string SendHardTokenRequestEmail(string emailAddress, string details)
        {
			try
			{
				MailMessage mail = new MailMessage();
				
				mail.Subject = "Hard Token Request";

				// The MailAddress constructor throws on a missing or malformed setting, and the
				// catch below turns that into an 'f' result.
				mail.From = new MailAddress(Config.AppSettings["Email from address"], Config.AppSettings["Email from name"]);
				// The regex only requires some text on both sides of an '@', so "a@b" passes and
				// "ab" fails.
				if (!IsValidEmailAddress(mail.From.Address))
					throw new Exception("Please configure a valid 'Email from address' in customer.settings.config");
				
				mail.To.Add(emailAddress);

				Trace.Write(string.Format("sending token link via email to {0}", emailAddress));
				string textText, htmlText;
				// The same details text feeds both views. Only their line-break handling differs.
				textText = htmlText = details;
	            
				// CRLF becomes the platform newline in the text view and "<br/>" in the HTML view,
				// so "line1\r\nline2" shows as two lines in both.
				AlternateView txtView = AlternateView.CreateAlternateViewFromString(textText.Replace("\r\n", Environment.NewLine), null, "text/plain");
				AlternateView htmlView = AlternateView.CreateAlternateViewFromString(htmlText.Replace("\r\n", "<br/>"), null, "text/html");

				// Any "plain" setting, even an empty one, switches to a single ASCII plain-text
				// body. Only when the setting is absent is a multipart text/HTML message sent.
				if (Config.AppSettings["plain"] == null)
				{
					mail.AlternateViews.Add(txtView);
					mail.AlternateViews.Add(htmlView);
				}
				else
				{
					mail.IsBodyHtml = false;
					// Encoding.ASCII turns any non-ASCII character in the body into '?'.
					mail.BodyEncoding = Encoding.ASCII;
					mail.Body = textText;
				}
				
				// The parameterless SmtpClient takes its host, port and credentials from the
				// application's mailSettings configuration.
				SmtpClient client = new SmtpClient();
				// Only the exact strings "true" and "false" are accepted. A missing or empty value
				// keeps SmtpClient's default, and anything else, such as "True", throws.
				string sslSettingValue = Config.AppSettings["SMTP enable SSL"];
				if (sslSettingValue == "true")
				{
					client.EnableSsl = true;
					Trace.Write("enabled SSL");
				}
				else if (sslSettingValue == "false")
				{
					client.EnableSsl = false;
					Trace.Write("disabled SSL");
				}
				else if(!string.IsNullOrEmpty(sslSettingValue)) {
					throw new Exception("'SMTP enable SSL' should be true, false or omitted");
				}

				// The stacked using statements dispose both the client and the message after Send,
				// even when Send throws.
				using (mail)
				using (client)
					client.Send(mail);
	            return ("sSuccessfully sent.");
			}
			catch (Exception ex)
			{
				return "f" + ex.Message;
			}
        }
		
		/// <summary>
		/// Sends appDownloadURL verbatim as a plain ASCII body with no template. SendSMS uses it
		/// for email-to-SMS, where smsGateway selects a separate SMTP host.
		/// </summary>
		public static void SimpleSendEmail(string emailAddress, string appDownloadURL, bool smsGateway = false)
		{
			MailMessage mail = new MailMessage();

			mail.From = new MailAddress(Config.AppSettings["Email from address"], Config.AppSettings["Email from name"]);
			if (!IsValidEmailAddress(mail.From.Address))
				throw new Exception("Please configure a valid 'Email from address' in customer.settings.config");
			
			mail.To.Add(emailAddress);

			Trace.Write(string.Format("sending token link via email to {0}", emailAddress));
			// Uses the appSettings subject first and the directory public setting second. If
			// neither is set, GetPublicSetting returns null and the message has no subject.
			mail.Subject = Config.AppSettings["Email subject"] ?? GetPublicSetting(s_emailSubjectSettingName);

			string textText;
			textText = appDownloadURL;
			mail.IsBodyHtml = false;
			mail.BodyEncoding = Encoding.ASCII;
			mail.Body = textText;
			SmtpClient client;
			// The gateway host is used only when smsGatewayHost is present. If smsGatewayPort is
			// missing, Convert.ToInt32(null) makes the port 0.
			if (smsGateway && Config.AppSettings["smsGatewayHost"] != null)
				client = new SmtpClient(Config.AppSettings["smsGatewayHost"], Convert.ToInt32(Config.AppSettings["smsGatewayPort"]));
			else
				client = new SmtpClient();			
			
			// The same strict true/false rule applies to the gateway client as well as to the
			// default client.
			string sslSettingValue = Config.AppSettings["SMTP enable SSL"];
			if (sslSettingValue == "true")
			{
				client.EnableSsl = true;
				Trace.Write("enabled SSL");
			}
			else if (sslSettingValue == "false")
			{
				client.EnableSsl = false;
				Trace.Write("disabled SSL");
			}
			else if(!string.IsNullOrEmpty(sslSettingValue)) {
				throw new Exception("'SMTP enable SSL' should be true, false or omitted");
			}

			using (mail)
			using (client)
				client.Send(mail);
		}

        /// <summary>
        /// Sends the provisioning email from a body template that holds a [URL] placeholder.
        /// Multipart or plain-only output follows the "plain" setting.
        /// </summary>
        public static void SendEmail(string emailAddress, string appDownloadURL)
        {
            MailMessage mail = new MailMessage();

			mail.From = new MailAddress(Config.AppSettings["Email from address"], Config.AppSettings["Email from name"]);
			if (!IsValidEmailAddress(mail.From.Address))
				throw new Exception("Please configure a valid 'Email from address' in customer.settings.config");
			
			mail.To.Add(emailAddress);

			Trace.Write(string.Format("sending token link via email to {0}", emailAddress));
			mail.Subject = Config.AppSettings["Email subject"] ?? GetPublicSetting(s_emailSubjectSettingName);
			// The body follows the same lookup order as the subject: appSettings first, then the
			// directory public setting.
			string bodyText = Config.AppSettings["Email body"] ?? GetPublicSetting(s_emailBodySettingName);
            string textText, htmlText;
			htmlText = bodyText;
			textText = bodyText;
			// In the HTML view the link is shown as a fixed "Set up smartphone token app" anchor
			// rather than as the raw URL.
			string href = string.Format("<a href=\"{0}\">Set up smartphone token app</a>", appDownloadURL);
			string url= "<"+appDownloadURL+">";
			textText = textText.Replace("<[URL]>", url);
			textText = textText.Replace("[URL]", url);
			htmlText = htmlText.Replace("<[URL]>", href);
			htmlText = htmlText.Replace("[URL]", href);

			AlternateView txtView = AlternateView.CreateAlternateViewFromString(textText, null, "text/plain");
			AlternateView htmlView = AlternateView.CreateAlternateViewFromString(htmlText, null, "text/html");

			// In plain mode only the text version is sent, with the link written as "<url>".
			if (Config.AppSettings["plain"] == null)
			{
				mail.AlternateViews.Add(txtView);
				mail.AlternateViews.Add(htmlView);
			}
			else
			{
				mail.IsBodyHtml = false;
				mail.BodyEncoding = Encoding.ASCII;
				mail.Body = textText;
			}

            SmtpClient client = new SmtpClient();
			string sslSettingValue = Config.AppSettings["SMTP enable SSL"];
			if (sslSettingValue == "true")
			{
				client.EnableSsl = true;
				Trace.Write("enabled SSL");
			}
			else if (sslSettingValue == "false")
			{
				client.EnableSsl = false;
				Trace.Write("disabled SSL");
			}
			else if(!string.IsNullOrEmpty(sslSettingValue)) {
				throw new Exception("'SMTP enable SSL' should be true, false or omitted");
			}

            using (mail)
            using (client)
                client.Send(mail);
        }
		
		/// <summary>
		/// A null input is treated as empty, so it fails the match instead of throwing.
		/// </summary>
		public static bool IsValidEmailAddress(string inputEmail)
		{
			inputEmail = inputEmail ?? "";
			return _regexEmail.IsMatch(inputEmail);
		}

		/// <summary>
		/// Single-message SMS length. It is checked only on the MessageMedia, hosted and SLI
		/// routes.
		/// </summary>
		private const int SMS_MAX_CHARS = 160;
		
		/// <summary>
		/// Picks the first configured route and returns after it, so later routes are ignored once
		/// an earlier one is set.
		/// </summary>
		public static void SendSMS(string mobnumber, string appDownloadURL)
        {
			// "SMS via Email" is a format string in which {0} becomes the mobile number. It yields
			// the recipient address at the gateway.
			if (!string.IsNullOrEmpty(Config.AppSettings["SMS via Email"]))
			{
				// use SMS gateway via email
				string url= "<"+appDownloadURL+">";
				// "SMS body" must be defined for this route. No length limit is applied here.
				string textText = Config.AppSettings["SMS body"];
				textText = textText.Replace("<[URL]>", url);
				textText = textText.Replace("[URL]", url);
				// Setting smsGateway to true lets SimpleSendEmail use smsGatewayHost instead of
				// the default SMTP settings.
				SimpleSendEmail(string.Format(Config.AppSettings["SMS via Email"], mobnumber), textText, smsGateway: true);
				
				return;
			}
			
			// Custom HTTP(s) SMS provider
			//
			// '{url}' is a placeholder substituted in the SMS template message only.
			if (!string.IsNullOrWhiteSpace(Config.AppSettings["SMS Template"]))
			{
				// A whitespace-only template is skipped by the test above, so the next route is
				// tried instead.
				string smsTemplate = Config.AppSettings["SMS Template"].Trim();
				SendSMSTemplate(mobnumber, appDownloadURL, smsTemplate);
				return;
			}
			
			if (!string.IsNullOrWhiteSpace(Config.AppSettings["SMS XML Template"]))
			{
				string smsXmlTemplate = Config.AppSettings["SMS XML Template"].Trim();
				SendXmlSMSTemplate(mobnumber, appDownloadURL, smsXmlTemplate);
				return;
			}
			
			// Hosted SMS
			string hostedSmsCustomerID = Config.AppSettings["SMS Hosted customer id"];
			
			// These credentials are read here only to choose a provider. SendSMSviaMessageMedia
			// reads them again itself.
			string messageMediaUsername = Config.AppSettings["MessageMedia username"];
			string messageMediaPassword = Config.AppSettings["MessageMedia password"];
			
			// Uses the same bracket substitution as the email text view, including the
			// "<[URL]>"-first order.
			string bracketedURL = "<" + appDownloadURL + ">";
			string text = Config.AppSettings["SMS body"];
			text = text.Replace("<[URL]>", bracketedURL);
			text = text.Replace("[URL]", bracketedURL);
			
			// The length is checked after substitution, so a long link can push a short template
			// over the limit. For example, a 40-character template with a 130-character link gives
			// 170 characters, and this throws.
			if (text.Length > SMS_MAX_CHARS)
				throw new Exception(string.Format("SMS text '{0}' is too long and the https:// link could be broken up into multiple messages.. The current limit is {1} characters.", text, SMS_MAX_CHARS));
			
			// MessageMedia needs both a username and a password. Otherwise a hosted customer id
			// selects the hosted route, and SLI is the final default. Each receives the finished
			// text.
			if (!string.IsNullOrEmpty(messageMediaUsername) && !string.IsNullOrEmpty(messageMediaPassword))
				SendSMSviaMessageMedia(mobnumber, text);
			else if (!string.IsNullOrEmpty(hostedSmsCustomerID))
				SendSMSviaHosted(mobnumber, text);
			else
				SendSMSviaSLI(mobnumber, text);
        }
		
		/// <summary>
		/// Normalises the number, verifies the account and its credit, then sends one message
		/// synchronously. Every failure after the credential check is raised as SendSMSFailure.
		/// </summary>
		public static void SendSMSviaMessageMedia(string oldmobnumber, string text)
		{
			string messageMediaUsername = Config.AppSettings["MessageMedia username"];
			string messageMediaPassword = Config.AppSettings["MessageMedia password"];
			
			// A username of "demo" switches to the built-in demo credentials.
			if (messageMediaUsername == "demo")
			{
				messageMediaUsername = "<MESSAGEMEDIA_DEMO_USERNAME>";
				messageMediaPassword = "<MESSAGEMEDIA_DEMO_PASSWORD>";
			}
			
			// With missing credentials this returns without sending or throwing. That can only
			// happen when the method is called directly, because SendSMS checks both values first.
			if (string.IsNullOrEmpty(messageMediaPassword) || string.IsNullOrEmpty(messageMediaUsername))
				return;
			
			MessageMedia.ProxyDetails proxyDetails;
			// The proxy is expected as "host:port". A value without a colon throws on index 1, and
			// the port must fit a UInt16.
			if (Config.AppSettings["proxy"] != null)
			{
				proxyDetails = new MessageMedia.ProxyDetails();
				proxyDetails.HostName = Config.AppSettings["proxy"].Split(new Char []{':'})[0];
				proxyDetails.UseDefaultCredentials = false;
				proxyDetails.Port = Convert.ToUInt16(Config.AppSettings["proxy"].Split(new Char []{':'})[1]);
				proxyDetails.UseProxy = true;
				if (!MessageMedia.Messaging.MessageController.TestProxy(proxyDetails))
					throw new SendSMSFailure("the proxy " + Config.AppSettings["proxy"] + " cannot be reached");
				// The proxy is assigned on the static MessageController settings, so it stays in
				// effect for later sends in the process.
				MessageMedia.Messaging.MessageController.Settings.Proxy = proxyDetails;
			}
			
			MessageMedia.Account account = new MessageMedia.Account(messageMediaUsername,messageMediaPassword);
			
			string mobnumber = "";
			string digits = "";
			// Keeps only digits and '+', so "+61 (412) 345-678" becomes "+61412345678". A '+' is
			// tested only in the first position below.
			foreach (char c in oldmobnumber)
			{
				if (Char.IsDigit(c) || c == '+')
					digits += c;
			}
			
			if (digits == "")
				throw new SendSMSFailure("the mobile number '" + oldmobnumber + "' holds no digits");
			// The branches are tried in this order. "+44…" gets its country from the number and is
			// sent unchanged. "61412345678" (11 digits starting 61) becomes Australian
			// "0412345678". "15551234567" becomes US "+15551234567". "0412345678" stays
			// Australian. "5551234567" becomes "+15551234567".
			if (digits[ 0 ] == '+')
			{
				account.Country = MessageMedia.Common.Countries.CountryOfPhoneNumber(digits);
				mobnumber = digits;
			}
			else if (digits.StartsWith("61") && digits.Length == 11)
			{
				account.Country = MessageMedia.Common.Countries.Australia;
				mobnumber = "0" + digits.Substring(2);
			}
			else if (digits.StartsWith("1") && digits.Length == 11)
			{
				account.Country = MessageMedia.Common.Countries.US;
				mobnumber = "+1" + digits.Substring(1);
			}
			else if (digits[ 0 ] == '0')
			{
				account.Country = MessageMedia.Common.Countries.Australia;
				mobnumber = digits;
			}
			else
			{
				account.Country = MessageMedia.Common.Countries.US;
				mobnumber = "+1" + digits;
			}

			// The account is tested before it is installed as the static UserAccount used by the
			// calls below.
			if (!MessageMedia.Messaging.MessageController.TestAccount(account))
				throw new SendSMSFailure("the MessageMedia account was refused");
			
			MessageMedia.Messaging.MessageController.UserAccount = account;
			// A zero balance aborts the send before anything is queued.
			if (MessageMedia.Messaging.MessageController.CheckCreditSynchronous().Balance == 0)
				throw new SendSMSFailure("the MessageMedia account has no credit");

			// The Outbox is static on MessageController. This message is added to it and then sent
			// by the synchronous call below.
			MessageMedia.Messaging.MessageController.Outbox.Add(new MessageMedia.SMS.SMSMessage(mobnumber,text));
            MessageMedia.Gateway.ActionResult.SendMessagesResult r = MessageMedia.Messaging.MessageController.SendMessagesSynchronous();
			if (r.Success)
				return;
			throw new SendSMSFailure("MessageMedia did not send the message");
		}
		
		/// <summary>
		/// Sends a GET to the hosted server, with the customer id as the path and the URL-encoded
		/// "to" and "message" as query parameters.
		/// </summary>
		public static void SendSMSviaHosted(string mobnumber, string text)
		{
			string hostedSmsCustomerID = Config.AppSettings["SMS Hosted customer id"];
			// The customer id is appended directly, so a configured server URL must end with '/'.
			string hostedURL = (Config.AppSettings["SMS Hosted server"] ?? "http://203.0.113.10/") + hostedSmsCustomerID;

			hostedURL += "?to=" + HttpUtility.UrlEncode(mobnumber);
			hostedURL += "&message=" + HttpUtility.UrlEncode(text);

			// The trace records the full request URL, including the message text.
			Trace.Write(string.Format("sending SMS [hosted] to {0} using {1}",mobnumber, hostedURL));

	        HttpWebRequest hostedRequest = (HttpWebRequest)WebRequest.Create(hostedURL);
	        // GetResponse itself throws a WebException for error statuses. The else branch below
	        // covers other non-200 codes, such as 204.
	        HttpWebResponse hostedResponse = (HttpWebResponse)hostedRequest.GetResponse();

			StreamReader hostedResponseStream = null;

			try
			{
				if (hostedResponse.StatusCode == HttpStatusCode.OK)
				{
					hostedResponseStream = new StreamReader(hostedResponse.GetResponseStream(), Encoding.UTF8);
		        	string  hostedResult = hostedResponseStream.ReadToEnd();
					// The body must start with "ok:", ignoring case and surrounding whitespace.
					// Otherwise the whole body becomes the exception message.
					if(!hostedResult.Trim().StartsWith("ok:", StringComparison.OrdinalIgnoreCase))
						throw new SendSMSFailure(hostedResult);
				}
				else
				{
					throw new SendSMSFailure("HTTP error " + hostedResponse.StatusCode.ToString());
				}
			}
			finally{
				// Closing happens in finally, so the response is released even when the body check
				// throws.
				if (hostedResponse != null)
					hostedResponse.Close();

				if (hostedResponseStream != null)
					hostedResponseStream.Close();
			}
		}
		
		/// <summary>
		/// The second parameter receives the finished SMS text from SendSMS and is sent as "msg".
		/// </summary>
		public static void SendSMSviaSLI(string mobnumber, string appDownloadURL)
		{
			string URL = Config.AppSettings["SMS SLI provider link prefix"];

			// The user name, password and sender ID are appended without encoding, so they must
			// already be valid in a URL. Only "msg" and "to" are encoded.
			URL += "?uname=" + Config.AppSettings["SMS SLI account user name"];
			URL += "&pword=" + Config.AppSettings["SMS SLI account password"];
			URL += "&msg=" + HttpUtility.UrlEncode(appDownloadURL);
			URL += "&to=" + HttpUtility.UrlEncode(mobnumber);
			URL += "&sid=" + Config.AppSettings["SMS SLI sender ID"];

			Trace.Write(string.Format("sending SMS [SLI] {0} ",mobnumber));
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
	        HttpWebResponse response = (HttpWebResponse)request.GetResponse();

			StreamReader responseStream = null;

			try
			{
				if (response.StatusCode == HttpStatusCode.OK)
				{
					responseStream = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
					string result = responseStream.ReadToEnd();
					// The provider signals success with a body that starts with "complete:",
					// ignoring case.
					if(!result.Trim().StartsWith("complete:", StringComparison.OrdinalIgnoreCase))
						throw new SendSMSFailure(result);
				}
				else
				{
					throw new SendSMSFailure("HTTP error "+response.StatusCode.ToString());
				}
			}
			finally{
				if (response != null)
					response.Close();

				if (responseStream != null)
					responseStream.Close();
			}
		}

		/// <summary>
		/// Checks every placeholder against its setting in both directions before any substitution,
		/// then issues a single GET to the resulting URL.
		/// </summary>
		private static void SendSMSTemplate(string mobnumber, string appDownloadURL, string smsTemplate)
		{
			// {number}
			if (!smsTemplate.Contains("{number}"))
				throw new Exception("Invalid \"SMS Template\" configuration setting: no '{number}' placeholder.");
			
			// {message}
			if (!smsTemplate.Contains("{message}"))
				throw new Exception("Invalid \"SMS Template\" configuration setting: no '{message}' placeholder.");
			
			string message = Config.AppSettings["SMS Template Message"];
			// The message template is required on this route and must hold "{url}".
			if (string.IsNullOrEmpty(message))
				throw new Exception("Configuration setting \"SMS Template Message\" is not defined. It is required when \"SMS Template\" configuration setting exists.");
			
			// {url}
			if (!message.Contains("{url}"))
				throw new Exception("Invalid \"SMS Template Message\" configuration setting: no '{url}' placeholder which is required for the token provisioning link.");
			
			// The message is trimmed and the link is inserted raw here. The whole message is
			// URL-encoded once, later, when it is placed into the template.
			message = message.Trim().Replace("{url}", appDownloadURL);

			// {account}
			string acct = Config.AppSettings["SMS Template Account"];
			// A whitespace-only setting counts as undefined, the same as a missing one.
			bool acctDefined = !string.IsNullOrWhiteSpace(acct);
			
			// Each optional placeholder must match its setting both ways. A setting without its
			// placeholder throws, and so does a placeholder without its setting. For example,
			// Account "abc" with a template lacking "{account}" throws.
			if (acctDefined && !smsTemplate.Contains("{account}"))
				throw new Exception("Invalid \"SMS Template\" configuration setting: no '{account}' placeholder which is required when \"SMS Template Account\" configuration setting is defined.");
			
			if (!acctDefined && smsTemplate.Contains("{account}"))
				throw new Exception("Configuration setting \"SMS Template Account\" is not defined. It is required when '{account}' placeholder exists.");
			
			// {password}
			string pass = Config.AppSettings["SMS Template Password"];
			bool passDefined = !string.IsNullOrWhiteSpace(pass);
			
			if (!passDefined && smsTemplate.Contains("{password}"))
				throw new Exception("Configuration setting \"SMS Template Password\" is not defined. It is required when '{password}' placeholder exists.");
			
			if (passDefined && !smsTemplate.Contains("{password}"))
				throw new Exception("Invalid \"SMS Template\" configuration setting: no '{password}' placeholder which is required when \"SMS Template Password\" configuration setting is defined.");

			// {custom1}
			string custom1 = Config.AppSettings["SMS Template Custom1"];
			bool custom1Defined = !string.IsNullOrWhiteSpace(custom1);
			
			if (custom1Defined && !smsTemplate.Contains("{custom1}"))
				throw new Exception("Invalid \"SMS Template\" configuration setting: no '{custom1}' placeholder which is required when \"SMS Template Custom1\" configuration setting is defined.");
			
			if (!custom1Defined && smsTemplate.Contains("{custom1}"))
				throw new Exception("Configuration setting \"SMS Template Custom1\" is not defined. It is required when '{custom1}' placeholder exists.");
			
			// {custom2}
			string custom2 = Config.AppSettings["SMS Template Custom2"];
			bool custom2Defined = !string.IsNullOrWhiteSpace(custom2);
			
			if (custom2Defined && !smsTemplate.Contains("{custom2}"))
				throw new Exception("Invalid \"SMS Template\" configuration setting: no '{custom2}' placeholder which is required when \"SMS Template Custom2\" configuration setting is defined.");
			
			if (!custom2Defined && smsTemplate.Contains("{custom2}"))
				throw new Exception("Configuration setting \"SMS Template Custom2\" is not defined. It is required when '{custom2}' placeholder exists.");
			
			// {custom3}
			string custom3 = Config.AppSettings["SMS Template Custom3"];
			bool custom3Defined = !string.IsNullOrWhiteSpace(custom3);
			
			if (custom3Defined && !smsTemplate.Contains("{custom3}"))
				throw new Exception("Invalid \"SMS Template\" configuration setting: no '{custom3}' placeholder which is required when \"SMS Template Custom3\" configuration setting is defined.");
			
			if (!custom3Defined && smsTemplate.Contains("{custom3}"))
				throw new Exception("Configuration setting \"SMS Template Custom3\" is not defined. It is required when '{custom3}' placeholder exists.");
			
			var builder = new StringBuilder(smsTemplate);
			
			// Only the number and the message are URL-encoded. The account, password and custom
			// values are inserted verbatim.
			builder.Replace("{number}", HttpUtility.UrlEncode(mobnumber));
			builder.Replace("{message}", HttpUtility.UrlEncode(message));
			
			if (acctDefined)
				builder.Replace("{account}", acct);
			
			if (passDefined)
				builder.Replace("{password}", pass);
			
			if (custom1Defined)
				builder.Replace("{custom1}", custom1);
			
			if (custom2Defined)
				builder.Replace("{custom2}", custom2);
			
			if (custom3Defined)
				builder.Replace("{custom3}", custom3);
			
			string url = builder.ToString();
			
			// The response body is only traced, not inspected, so a failure the provider reports
			// inside a 200 body does not raise an error.
			var request = (HttpWebRequest)WebRequest.Create(url);
			using (var response = request.GetResponse())
			{
				// The response is decoded with code page 1252.
				var reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding(1252));
				string body = reader.ReadToEnd();
				Trace.Write(string.Format("SMS provider response: {0} ", body));
				reader.Close();
			}
		}
		
		/// <summary>
		/// Builds a Hosted.Sms.Config from settings, loads the XML template file and passes both to
		/// HostedSoftTokenSms, which performs the send.
		/// </summary>
		private static void SendXmlSMSTemplate(string mobnumber, string appDownloadURL, string smsXmlTemplate)
		{
			// {url}
			string message = Config.AppSettings["SMS XML Template Message"];
			if (string.IsNullOrEmpty(message))
				throw new Exception("Configuration setting \"SMS XML Template Message\" is not defined. It is required when \"SMS XML Template\" configuration setting exists.");
			
			// "{url}" must be present, but it is not replaced here. The URL is passed to Send as
			// its own argument alongside the message.
			if (!message.Contains("{url}"))
				throw new Exception("Invalid \"SMS XML Template Message\" configuration setting: no '{url}' placeholder which is required for the token provisioning link.");
			
			Hosted.Sms.Config config = new Hosted.Sms.Config();

			string messageXPath = Config.AppSettings["SMS XML Template MessageXPath"];
			if (string.IsNullOrEmpty(messageXPath))
				throw new Exception("Configuration setting \"SMS XML Template MessageXPath\" is not defined. It is required when \"SMS XML Template\" configuration setting exists.");

			// The message XPath, mobile XPath, server and content type are all required, and each
			// is trimmed before being stored.
			config.messageXPath_m = messageXPath.Trim();

			string phoneNumberXPath = Config.AppSettings["SMS XML Template MobileXPath"];
			if (string.IsNullOrEmpty(phoneNumberXPath))
				throw new Exception("Configuration setting \"SMS XML Template MobileXPath\" is not defined. It is required when \"SMS XML Template\" configuration setting exists.");

			config.phoneNumberXPath_m = phoneNumberXPath.Trim();

			string address = Config.AppSettings["SMS XML Template Server"];
			if (string.IsNullOrEmpty(address))
				throw new Exception("Configuration setting \"SMS XML Template Server\" is not defined. It is required when \"SMS XML Template\" configuration setting exists.");

			config.address_m = address.Trim();

			string contentType = Config.AppSettings["SMS XML Template ContentType"];
			if (string.IsNullOrEmpty(contentType))
				throw new Exception("Configuration setting \"SMS XML Template ContentType\" is not defined. It is required when \"SMS XML Template\" configuration setting exists.");

			config.contentType_m = contentType.Trim();

			// Reads numbered settings 1 to 5 in order and stops at the first blank one, so a gap
			// ends the list. With Header1 and Header3 set, only Header1 is used. Each value is
			// "name,value", split on commas, and only the first two parts are used.
			Action<string, System.Collections.Generic.List<Tuple<string, string>>> AddNodeValuePairs = (name, lst) =>
			{
				for (int num = 1; num <= 5; num++)
				{
					string key = string.Format(name, num);
					string setting = Config.AppSettings[key];
					if (string.IsNullOrWhiteSpace(setting))
						break;

					string[] sl = setting.Split(',');
					if (string.IsNullOrWhiteSpace(sl[0]) || string.IsNullOrWhiteSpace(sl[1]))
						throw new Exception(string.Format("Invalid data for {0} configuration element.", key));

					lst.Add(Tuple.Create(sl[0].Trim(), sl[1].Trim()));
				}
			};

			// The lists must exist before the lambda runs, because it adds directly into them.
			config.namespaces_m = new System.Collections.Generic.List<Tuple<string, string>>();
			config.headers_m = new System.Collections.Generic.List<Tuple<string, string>>();
			AddNodeValuePairs("SMS XML Template Namespace{0}", config.namespaces_m);
			AddNodeValuePairs("SMS XML Template Header{0}", config.headers_m);

			string timeout = Config.AppSettings["SMS XML Template Timeout"];
			// When unset, the timeout keeps the default from Hosted.Sms.Config. A non-numeric
			// value throws.
			if (!string.IsNullOrEmpty(timeout))
				config.timeout_m = Convert.ToInt32(timeout.Trim());


			string hostHeader = Config.AppSettings["SMS XML Template HostHeader"];
			if (!string.IsNullOrEmpty(hostHeader))
				config.hostHeader_m = hostHeader.Trim();


			string keepAlive = Config.AppSettings["SMS XML Template KeepAlive"];
			if (!string.IsNullOrEmpty(keepAlive))
				config.keepAlive_m = (Convert.ToInt32(keepAlive.Trim()) == 0) ? false : true;

            // The template is a file name relative to ~/Config/. This needs HttpContext.Current,
            // so it only works inside a request.
            string file = HttpContext.Current.Server.MapPath("~/Config/"+smsXmlTemplate);
			System.Xml.Linq.XDocument doc = System.Xml.Linq.XDocument.Load(file);
			// LogWrapper is passed as the delegate, so Error-level log calls throw out of Send and
			// abort it.
			Hosted.Sms.HostedSoftTokenSms.LogDelegate Logger = LogWrapper;
			Hosted.Sms.HostedSoftTokenSms sms = new Hosted.Sms.HostedSoftTokenSms(doc, config, Logger);
			sms.Send(mobnumber, appDownloadURL, message.Trim());

		}
		
		/// <summary>
		/// Normal and Verbose levels are traced. Error throws an Exception carrying the formatted
		/// message. Any other level throws ArgumentException.
		/// </summary>
		private static void LogWrapper(Hosted.Sms.HostedSoftTokenSms.LogLevel level, string component, string fun, string msg)
		{
			string message = string.Format("SendXmlSMSTemplate - {0}.{1}: {2}", component, fun, msg);

			if (level == Hosted.Sms.HostedSoftTokenSms.LogLevel.Normal || level == Hosted.Sms.HostedSoftTokenSms.LogLevel.Verbose)
			{
				Trace.Write(message);
			}
			else if (level == Hosted.Sms.HostedSoftTokenSms.LogLevel.Error)
			{
				throw new Exception(message);
			}
			else
				throw new ArgumentException("Unexpected log level");
		}
		
		// Get public setting from LDAP
		private static readonly string s_emailSubjectSettingName = "SoftTokenEmailSubject";
		/// <summary>
		/// Names of the directory public settings used as the fallback email subject and body.
		/// </summary>
		private static readonly string s_emailBodySettingName = "SoftTokenEmailBody";

		
		/// <summary>
		/// Reads the named public setting through a new DomainContext's admin instance and decodes
		/// the bytes as UTF-8. It returns null when the setting is not stored, and each call does a
		/// fresh directory lookup.
		/// </summary>
		private static string GetPublicSetting(string settingName)
		{
			var dc = new GalteMex.ActiveDirectory.Library.DomainContext();
			var cfg = new GalteMex.ActiveDirectory.Library.GalteMexConfigurationSet(dc.AdminInstance);
			byte[] setting = cfg.GetPublicSetting(settingName);
			if (setting == null) {
				return null;
			}
			return System.Text.Encoding.UTF8.GetString(setting);		
		}
		
		/// <summary>
		/// Email address validator
		/// </summary>
		private static Regex _regexEmail = new Regex("^(.+)@(.+)$");

    }
}

// Stand-in for the MessageMedia SMS SDK (not served by NuGet): the members TokenDelivery.SendSMSviaMessageMedia
// uses. Messages are posted as a form (username, password, country, to, message) to the SMS endpoint on this
// machine named by the appSetting "MessageMedia endpoint". The stand-in keeps no accounts or credit.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace MessageMedia
{
    public class ProxyDetails
    {
        public string HostName { get; set; }
        public int Port { get; set; }
        public bool UseDefaultCredentials { get; set; }
        public bool UseProxy { get; set; }
    }

    public class Account
    {
        public Account(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; private set; }
        public string Password { get; private set; }
        public Common.Country Country { get; set; }
    }

    namespace Common
    {
        public class Country
        {
            internal Country(string name, string callingCode) { Name = name; CallingCode = callingCode; }
            public string Name { get; private set; }
            public string CallingCode { get; private set; }
        }

        public static class Countries
        {
            public static readonly Country Australia = new Country("Australia", "61");
            public static readonly Country US = new Country("US", "1");

            /// <summary>The country of an international (+) number, by its calling code.</summary>
            public static Country CountryOfPhoneNumber(string number)
            {
                return new[] { Australia, US }.FirstOrDefault(c => number.TrimStart('+').StartsWith(c.CallingCode));
            }
        }
    }

    namespace SMS
    {
        public class SMSMessage
        {
            public SMSMessage(string phoneNumber, string message)
            {
                PhoneNumber = phoneNumber;
                Message = message;
            }

            public string PhoneNumber { get; private set; }
            public string Message { get; private set; }
        }
    }

    namespace Gateway.ActionResult
    {
        public class SendMessagesResult
        {
            public bool Success { get; internal set; }
        }

        public class CheckCreditResult
        {
            public int Balance { get; internal set; }
        }
    }

    namespace Messaging
    {
        public class MessageControllerSettings
        {
            public ProxyDetails Proxy { get; set; }
        }

        public static class MessageController
        {
            public static MessageControllerSettings Settings { get; } = new MessageControllerSettings();
            public static Account UserAccount { get; set; }
            public static List<SMS.SMSMessage> Outbox { get; } = new List<SMS.SMSMessage>();

            /// <summary>True when the proxy accepts a connection.</summary>
            public static bool TestProxy(ProxyDetails proxy)
            {
                try
                {
                    using (new TcpClient(proxy.HostName, proxy.Port)) return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }

            /// <summary>The stand-in keeps no accounts: an account with a name, a password and a country passes.</summary>
            public static bool TestAccount(Account account)
            {
                return !string.IsNullOrEmpty(account.UserName) && !string.IsNullOrEmpty(account.Password) && account.Country != null;
            }

            /// <summary>The stand-in keeps no credit: the balance is never empty.</summary>
            public static Gateway.ActionResult.CheckCreditResult CheckCreditSynchronous()
            {
                return new Gateway.ActionResult.CheckCreditResult { Balance = int.MaxValue };
            }

            /// <summary>Posts each message in the outbox to the endpoint and empties the outbox.</summary>
            public static Gateway.ActionResult.SendMessagesResult SendMessagesSynchronous()
            {
                bool success = true;
                using (var client = new WebClient())
                {
                    if (Settings.Proxy != null && Settings.Proxy.UseProxy)
                        client.Proxy = new WebProxy(Settings.Proxy.HostName, Settings.Proxy.Port) { UseDefaultCredentials = Settings.Proxy.UseDefaultCredentials };
                    foreach (var m in Outbox)
                    {
                        try
                        {
                            client.UploadValues(ConfigurationManager.AppSettings["MessageMedia endpoint"], new NameValueCollection {
                                { "username", UserAccount.UserName }, { "password", UserAccount.Password },
                                { "country", UserAccount.Country.Name }, { "to", m.PhoneNumber }, { "message", m.Message } });
                        }
                        catch (WebException e)
                        {
                            System.Diagnostics.Trace.TraceError("MessageMedia: sending to {0} failed: {1}", m.PhoneNumber, e.Message);
                            success = false;
                        }
                    }
                }
                Outbox.Clear();
                return new Gateway.ActionResult.SendMessagesResult { Success = success };
            }
        }
    }
}

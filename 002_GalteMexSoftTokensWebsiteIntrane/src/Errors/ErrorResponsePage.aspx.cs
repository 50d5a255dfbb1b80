/*
 * Gives the error pages a shared base that marks each response as status 500. It exposes read-only
 * facts for the markup: the process identity, the computer's directory SID, the domain name, the
 * AdamServer host, the settings path and the last server error. IsAdamOnLocalMachine builds on
 * AdamServer, and a domain with no installation is sent to a separate error page.
 * ErrorUserCannotDeploy adds the request and global contexts and disposes the request context at
 * unload.
 */
namespace GalteMex.SoftTokens.Website.Intranet.Errors
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Net;
    using System.Security.Principal;
    using System.Web;
    using System.Web.UI.HtmlControls;
    using GalteMex.ActiveDirectory.Library;

    public partial class ErrorResponsePage : BasePage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // set the status as an internal server error
            Response.Status = "500 Internal Server Error";
        }

        public String WebsiteUsername
        {
            get
            {
                return WindowsIdentity.GetCurrent().Name;
            }
        }

        public SecurityIdentifier WebsiteSID
        {
            get
            {
                return WindowsIdentity.GetCurrent().User;
            }
        }

        /// <summary>
        /// IsAccountSid is true for account SIDs (S-1-5-21-…). Built-in identities such as Network
        /// Service are not, so the fix scripts then use the computer's SID.
        /// </summary>
        public Boolean IsWebsiteDomainUser
        {
            get
            {
                return WindowsIdentity.GetCurrent().User.IsAccountSid();
            }
        }

        public SecurityIdentifier MachineSID
        {
            get
            {
				string machinename = Environment.MachineName;

                using (DirectorySearcher dSearcher = new DirectorySearcher())
                {
                    // Computer accounts end in '$': machine WEB01 is matched as samAccountName
                    // "WEB01$" under the searcher's default root.
                    dSearcher.Filter = string.Format("(&(objectCategory=computer)(samAccountName={0}$))", machinename);
                    SearchResult result = dSearcher.FindOne();

                    // With no match there is no SID to return, so the getter throws and does not
                    // return null.
                    if (result == null)
                        throw new ApplicationException("This computer could not be located in Active Directory");

                    // objectSid holds the binary SID, which is read from offset 0.
                    return new SecurityIdentifier((Byte[])result.Properties["objectSid"][0], 0);
                }
            }
        }

        public String DomainName
        {
            get
            {
                try
                {
                    using (DomainContext dc = new DomainContext())
                    {
                        return dc.NetbiosName;
                    }
                }
                catch (Exception)
                {
                    // Any failure gives readable text rather than an exception, so the error page
                    // still renders.
                    return "Could not find domain name";
                }
            }
        }

        public String AdamServer
        {
            get
            {
                try
                {
                    using (DomainContext dc = new DomainContext())
                    {
                        // AdminInstance.HostAndPort is the "host:port" string that the fix scripts
                        // pass to the tool.
                        return dc.AdminInstance.HostAndPort;
                    }
                }
                catch (DomainWithoutSCP)
                {
                    // Server.Transfer hands the request to the install-error page and ends the
                    // current one, so callers normally never see the null.
                    Server.Transfer("ErrorNoGalteMexInstallation.aspx");
                    return null;
                }
            }
        }

        public Boolean IsAdamOnLocalMachine
        {
            get
            {
                string adamaddr = this.AdamServer;
                // "adamhost:389" becomes "adamhost" before it is resolved.
                string address = adamaddr.Split(':')[0];
                return IsLocalAddress(address);
            }
        }
        public String SettingsConfigPath
        {
            get
            {
                return Server.MapPath(@"~/Config/customer.settings.config");
            }
        }

        public String ExceptionMessage
        {
            get
            {
                // Trailing periods are trimmed, so "Access denied." shows as "Access denied".
                Exception ex = Server.GetLastError().Innermost();
                if (ex == null) return "no exception message";
                else return ex.Message.TrimEnd('.');
            }
        }

        public Boolean IsIIS5or6
        {
            get
            {
                // Major version 5 covers the Windows releases that shipped IIS 5 and 6.
                return Environment.OSVersion.Version.Major == 5;
            }
        }

        private Boolean IsLocalAddress(String hostnameOrAddress)
        {
            // compile a list of all the machines ip addresses
            List<IPAddress> localhostAddresses = new List<IPAddress>(Dns.GetHostAddresses(Dns.GetHostName()));
            // The name counts as local if any address it resolves to is a loopback address or one
            // of this host's own addresses.
            foreach (IPAddress addr in Dns.GetHostAddresses(hostnameOrAddress))
            {
                // if the host address is a loopback (i.e. localhost) return true
                if (IPAddress.IsLoopback(addr)) return true;

                // if the ip address is *not* -1 (i.e. not found in the list, we DO have a search result)
                if (localhostAddresses.IndexOf(addr) >= 0) return true;
            }

            return false;
        }
    }

    public partial class ErrorUserCannotDeploy : ErrorResponsePage
    {
        protected GalteMex.SoftTokens.Intranet.IRequestContext RequestContext
        {
            get
            {
                return (GalteMex.SoftTokens.Intranet.IRequestContext)Context.Items["request_context"];
            }
        }

        protected GalteMex.SoftTokens.Intranet.IGlobalContext GlobalContext
        {
            get
            {
                // A test state in the request items takes precedence over the application-wide
                // "global state".
                if (Context.Items["test_global_state"] != null) return (GalteMex.SoftTokens.Intranet.IGlobalContext)Context.Items["test_global_state"];
                else return (GalteMex.SoftTokens.Intranet.IGlobalContext)Application["global state"];
            }
        }

        protected void Page_Unload(object sender, EventArgs e)
        {
            // The page disposes the request context when it unloads, and a missing context is
            // skipped.
            if (this.RequestContext != null) this.RequestContext.Dispose();
        }
    }
}

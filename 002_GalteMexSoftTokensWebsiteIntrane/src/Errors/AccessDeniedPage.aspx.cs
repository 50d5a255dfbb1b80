/*
 * Builds the access-denied error page's FixScript command line. The command runs the role utility
 * from the site's bin folder with add-member-sid, the AdamServer address, a group name and a SID.
 * The SID is the site process's own when it runs as an account SID or AdamServer is local, and the
 * computer's otherwise.
 */
namespace GalteMex.SoftTokens.Website.Intranet.Errors
{
    using System;
    using System.Security.Principal;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;

    public partial class AccessDeniedPage : ErrorResponsePage
    {
        protected HtmlForm form1;

        public String FixScript
        {
            get
            {
                string adamserver = this.AdamServer;

                SecurityIdentifier sid;
                // IsWebsiteDomainUser is tested first, so IsAdamOnLocalMachine resolves AdamServer
                // only for built-in identities.
                if (this.IsWebsiteDomainUser) sid = this.WebsiteSID;
                else if (this.IsAdamOnLocalMachine) sid = this.WebsiteSID;
                else sid = this.MachineSID;

                // MapPath gives the tool's full path, so the command can be run as shown.
                string script = string.Format(@"{0} add-member-sid {1} ""GalteMex Intranet Hosted Mobile Tokens Provisioning Websites"" {2}",
                    Server.MapPath(@"~\bin\GalteMexRoleUtil.exe "),
                    adamserver,
                    sid.Value
                    );

                return script;
            }
        }
    }

    public partial class ErrorNoGalteMexInstallation : ErrorResponsePage
    {
        protected HtmlForm form1;
    }
}

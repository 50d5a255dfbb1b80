/*
 * Defines two error pages that use the shared error base. ErrorLoadingKEK also builds FixScript, a
 * command that runs the role utility from bin with add-member-sid, the AdamServer address, a group
 * name and a SID. It picks the site's SID or the computer's SID in the same way as the
 * access-denied page.
 */
namespace GalteMex.SoftTokens.Website.Intranet.Errors
{
    using System;
    using System.Security.Principal;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;

    public partial class ErrorConnectingToADAM : ErrorResponsePage
    {
        protected HtmlForm form1;
    }

    public partial class ErrorLoadingKEK : ErrorResponsePage
    {
        protected HtmlForm form1;

        public String FixScript
        {
            get
            {
                string adamserver = this.AdamServer;

                SecurityIdentifier sid;
                // An account SID or a local AdamServer uses the process SID. Any other case falls
                // back to the computer account's SID.
                if (this.IsWebsiteDomainUser) sid = this.WebsiteSID;
                else if (this.IsAdamOnLocalMachine) sid = this.WebsiteSID;
                else sid = this.MachineSID;

                // Each of the three values is one argument of the tool. The group name is quoted
                // because it contains spaces.
                string script = string.Format(@"{0} add-member-sid {1} ""GalteMex Intranet Hosted Mobile Tokens Provisioning Websites"" {2}",
                    Server.MapPath(@"~\bin\GalteMexRoleUtil.exe "),
                    adamserver,
                    sid.Value
                    );

                return script;
            }
        }
    }
}

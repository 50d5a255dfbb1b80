/*
 * Gives the not-authenticated error page the shared base's behaviour, status and properties
 * unchanged.
 */
namespace GalteMex.SoftTokens.Website.Intranet.Errors
{
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    
    public partial class NotAuthenticatedPage : ErrorResponsePage
    {
        protected HtmlForm form1;
    }
}

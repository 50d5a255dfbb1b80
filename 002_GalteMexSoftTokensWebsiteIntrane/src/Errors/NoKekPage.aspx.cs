/*
 * Gives the KEK error page the shared error behaviour with no added logic.
 */
namespace GalteMex.SoftTokens.Website.Intranet.Errors
{
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;

    public partial class NoKekPage : ErrorResponsePage
    {
        protected HtmlForm form1;
    }
}

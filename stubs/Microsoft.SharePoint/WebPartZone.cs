// A stand-in for the SharePoint host, not the real product: the zone that holds web parts on a
// page and renders each one's title and contents (Mono's WebPart cannot render its own frame).
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPartZone : Control, INamingContainer
    {
        private static readonly MethodInfo renderContents = typeof(WebControl).GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic);

        protected override void Render(HtmlTextWriter writer)
        {
            foreach (Control control in Controls)
            {
                WebPart part = control as WebPart;
                if (part == null || !part.Visible)
                {
                    control.RenderControl(writer);
                    continue;
                }
                writer.Write("<div class='ms-WPBody' id='{0}'><h3 class='ms-WPTitle'>{1}</h3>", part.ClientID, HttpUtility.HtmlEncode(part.Title));
                renderContents.Invoke(part, new object[] { writer });
                writer.Write("</div>");
            }
        }
    }
}

// Stand-in for SharePoint's WebPart base class: its Render hands on to RenderWebPart.
using System.Web.UI;

namespace Microsoft.SharePoint.WebPartPages
{
    public abstract class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        protected override void Render(HtmlTextWriter writer)
        {
            RenderWebPart(writer);
        }

        protected virtual void RenderWebPart(HtmlTextWriter output)
        {
        }
    }
}

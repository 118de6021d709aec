// Stand-in for SharePoint Server 2013: the web part framework (Microsoft.SharePoint.WebPartPages), the page
// controls (Microsoft.SharePoint.WebControls) and the search refinement web part base
// (Microsoft.Office.Server.Search.WebControls). The host's search results page sets them up.
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint.WebPartPages
{
    public enum Storage
    {
        None,
        Personal,
        Shared
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class WebPartStorageAttribute : Attribute
    {
        public WebPartStorageAttribute(Storage storage) { Storage = storage; }
        public Storage Storage { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string name) { FriendlyName = name; }
        public string FriendlyName { get; private set; }
    }

    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        public new string Width { get; set; }

        /// <summary>The child controls exist from Init on, so that a tool part may update them.</summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            EnsureChildControls();
        }

        public virtual ToolPart[] GetToolParts()
        {
            return new ToolPart[] { new WebPartToolPart(), new CustomPropertyToolPart() };
        }

        protected override void Render(HtmlTextWriter writer)
        {
            RenderWebPart(writer);
        }

        protected virtual void RenderWebPart(HtmlTextWriter output)
        {
            RenderChildren(output);
        }
    }

    public class ToolPane : Control
    {
        public WebPart SelectedWebPart { get; set; }
    }

    public abstract class ToolPart : Control
    {
        public string Title { get; set; }
        public ToolPane ParentToolPane { get { return Parent as ToolPane; } }
        public virtual void ApplyChanges() { }
        public virtual void SyncChanges() { }
        public virtual void CancelChanges() { }
        protected virtual void RenderToolPart(HtmlTextWriter output) { }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<fieldset class=\"ms-ToolPartSpacing\"><legend>" + HttpUtility.HtmlEncode(Title) + "</legend>");
            RenderToolPart(writer);
            writer.Write("</fieldset>");
        }
    }

    /// <summary>SharePoint's appearance and layout tool part: nothing of it is kept by the stand-in.</summary>
    public class WebPartToolPart : ToolPart
    {
        public WebPartToolPart() { Title = "Appearance"; }
    }

    /// <summary>SharePoint's tool part for browsable custom properties; the project's are all Browsable(false).</summary>
    public class CustomPropertyToolPart : ToolPart
    {
        public CustomPropertyToolPart() { Title = "Miscellaneous"; }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class LayoutsPageBase : Page
    {
    }

    public class CssRegistration : Control
    {
        public static void Register(string url)
        {
            List<string> urls = Registered;
            if (!urls.Contains(url))
                urls.Add(url);
        }

        internal static List<string> Registered
        {
            get
            {
                if (HttpContext.Current.Items["CssRegistration"] == null)
                    HttpContext.Current.Items["CssRegistration"] = new List<string>();
                return (List<string>)HttpContext.Current.Items["CssRegistration"];
            }
        }
    }

    /// <summary>Writes the links of the style sheets registered through CssRegistration (placed in the page's head).</summary>
    public class CssLink : Control
    {
        protected override void Render(HtmlTextWriter writer)
        {
            foreach (string url in CssRegistration.Registered)
                writer.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\"/>\n");
        }
    }
}

namespace Microsoft.Office.Server.Search.WebControls
{
    public class RefinementControl
    {
        public RefinementControl(string propertyName, string overrideDisplayName, string renderTemplateId)
        {
            this.propertyName = propertyName;
            this.overrideDisplayName = overrideDisplayName;
            this.renderTemplateId = renderTemplateId;
        }

        public string propertyName { get; set; }
        public string overrideDisplayName { get; set; }
        public string renderTemplateId { get; set; }
    }

    public class RefinementScriptWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        public RefinementScriptWebPart()
        {
            SelectedRefinementControls = new RefinementControl[0];
        }

        public RefinementControl[] SelectedRefinementControls { get; set; }
    }
}

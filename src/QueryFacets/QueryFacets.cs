/*
 * Renders a placeholder for a client-side facet script and loads the scripts and stylesheet that
 * script needs. The constructor hooks PreRender, so script and CSS registration happens before
 * Render writes the markup. Render writes a hidden loading image and a hidden span that carries
 * the KeepFacets setting as an attribute. GetToolParts keeps the base tool parts and appends a
 * QueryFacetsToolPart. Registration is guarded by one include key, so a second instance on the
 * same page adds nothing.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using System.ComponentModel;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using System.Web;
using Microsoft.Office.Server.Search.Query;
using Microsoft.Office.Server.Search.WebControls;
namespace SemanticSearch.QueryFacets
{
    [ToolboxItemAttribute(false)]
    public class QueryFacets : Microsoft.SharePoint.WebPartPages.WebPart
    {
        /// <summary>
        /// Backing field for KeepFacets, false until the stored property value is applied.
        /// </summary>
        bool mKeepFacets = false;

        [DefaultValue("")]
        [Description("KeepFacets")]
        [FriendlyNameAttribute("KeepFacets")]
        [Category("Miscellaneous")]
        [Browsable(false)]
        [WebPartStorage(Storage.Shared)]
        public bool KeepFacets
        {
            get { return mKeepFacets; }
            set { mKeepFacets = value; }
        }
        public QueryFacets()
        {
            this.PreRender += new EventHandler(WebPart_ClientScript_PreRender);
        }

        protected override void CreateChildControls()
        {
        }

        protected override void Render(HtmlTextWriter output)
        {
           
            // The only placeholder is {0}, so any brace added to this markup must be doubled for
            // String.Format. A bool formats as "True" or "False", for example keepFacets="False".
            string outerTmpl = @"<div class=""grasp_queryfacets_outer"">
<img src=""/_layouts/15/SemanticSearch/Css/Images/ajax-loader.gif"" class=""ajax_loading_indicator"" style=""display:none;""/>
<div class=""grasp_queryfacets"">
<span style=""display:none;"" 
  keepFacets=""{0}""></span>
</div>
</div>";
            output.Write(String.Format(
                outerTmpl,
                mKeepFacets));
        }
        private void WebPart_ClientScript_PreRender(object sender, EventArgs e)
        {
            // The web part's own script key is registered last inside this block, so later
            // instances on the page skip the whole block.
            if (!Page.ClientScript.IsClientScriptIncludeRegistered("queryfacets_webpart"))
            {
                SemsLanguage.addLanguageConstants(Page);

                Page.ClientScript.RegisterClientScriptInclude("sems_helper", "/_layouts/15/SemanticSearch/Scripts/helper.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery211", "/_layouts/15/SemanticSearch/Scripts/jquery-2.1.1.min.js");

                // The plugin includes and the web part script are registered between setJQuery and
                // unsetjQuery with the same key, so keep them in that bracket when reordering.
                Grasp.ServiceLibrary.Tools.ScriptTools.noConflict(this.Page);
                Grasp.ServiceLibrary.Tools.ScriptTools.setJQuery(this.Page, "jquery_queryfacets");
                Page.ClientScript.RegisterClientScriptInclude("jquery211.url", "/_layouts/15/SemanticSearch/Scripts/jquery.url-2.2.1.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery211.json", "/_layouts/15/SemanticSearch/Scripts/jquery.json-2.4.min.js");
                Page.ClientScript.RegisterClientScriptInclude("queryfacets_webpart", "/_layouts/15/SemanticSearch/Scripts/queryfacets_webpart.js");
                Grasp.ServiceLibrary.Tools.ScriptTools.unsetjQuery(this.Page, "jquery_queryfacets");

                var siteUrl = SPContext.Current.Site.Url;
                // The stylesheet URL is absolute, built from the site collection URL, while the
                // scripts use server-relative paths.
                CssRegistration.Register(siteUrl + "/_layouts/15/SemanticSearch/Css/queryfacets_webpart.css");
            }
        }
        public override ToolPart[] GetToolParts()
        {
            // Copies the base tool parts into an array one slot longer and puts the custom tool
            // part in the last slot.
            ToolPart[] toolparts = base.GetToolParts();
            ToolPart[] newparts = new ToolPart[toolparts.Length + 1];

            for (int i = 0; i < toolparts.Length; i++)
            {
                newparts[i] = toolparts[i];
            }
            newparts[toolparts.Length] = new QueryFacetsToolPart();
            return newparts;
        }
    }
}

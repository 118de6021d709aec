// Stand-in for SharePoint Server 2013: the search results page's code. It gives the refinement web parts the farm's
// taxonomy fields as refiners, keeps each web part's settings for the running host, and in edit mode
// (?edit=<web part id>) shows that web part's tool parts in a tool pane and applies them on OK.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.Office.Server.Search.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.StandIn;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.WebPartPages;

namespace SemanticSearchHost
{
    public class SearchResultsPage : Page
    {
        /// <summary>
        /// This stub keeps web part settings only in this static dictionary, for the life of the
        /// process. SharePoint saves web part properties in the site's content database instead.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, object>> Settings = new Dictionary<string, Dictionary<string, object>>();

        protected PlaceHolder ToolPaneHolder;
        private ToolPane mToolPane;

        private IEnumerable<WebPart> WebParts
        {
            get { return Form.Controls.Cast<Control>().SelectMany(x => x is WebPart ? new[] { x } : x.Controls.Cast<Control>()).OfType<WebPart>(); }
        }

        private static IEnumerable<PropertyInfo> StoredProperties(WebPart part)
        {
            return part.GetType().GetProperties().Where(p => p.IsDefined(typeof(WebPartStorageAttribute), true) && p.CanWrite);
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Here the refiners are built from every taxonomy field of the root web. In
            // SharePoint, a refinement web part's refiners come from its own configured settings.
            RefinementControl[] refiners = new SPSite(Farm.SiteUrl).RootWeb.Fields.OfType<TaxonomyField>()
                .Select(f => new RefinementControl(Farm.ManagedPropertyName(f), f.Title, f.AllowMultipleValues ? "Filter_MultiValue" : "Filter_Default")).ToArray();
            foreach (WebPart part in WebParts)
            {
                if (part is RefinementScriptWebPart)
                    ((RefinementScriptWebPart)part).SelectedRefinementControls = refiners;
                lock (Settings)
                {
                    if (Settings.ContainsKey(part.ID))
                        foreach (PropertyInfo p in StoredProperties(part))
                            p.SetValue(part, Settings[part.ID][p.Name]);
                }
            }

            WebPart edited = WebParts.FirstOrDefault(x => x.ID == Request.QueryString["edit"]);
            if (edited != null)
            {
                mToolPane = new ToolPane { ID = "ToolPane", SelectedWebPart = edited };
                ToolPaneHolder.Controls.Add(new LiteralControl("<div class=\"ms-ToolPaneOuter\"><h3>" + edited.ID + "</h3>"));
                ToolPaneHolder.Controls.Add(mToolPane);
                int i = 0;
                foreach (ToolPart toolPart in edited.GetToolParts())
                {
                    toolPart.ID = "ToolPart" + i++;
                    mToolPane.Controls.Add(toolPart);
                }
                ToolPaneHolder.Controls.Add(new LiteralControl("<input type=\"submit\" name=\"ToolPaneOK\" value=\"OK\"/></div>"));
                ClientScript.GetPostBackEventReference(this, "");
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (mToolPane == null || !IsPostBack || Request.Form["ToolPaneOK"] == null)
                return;

            WebPart part = mToolPane.SelectedWebPart;
            foreach (ToolPart toolPart in mToolPane.Controls.OfType<ToolPart>())
                toolPart.ApplyChanges();
            lock (Settings)
                Settings[part.ID] = StoredProperties(part).ToDictionary(p => p.Name, p => p.GetValue(part));
            Response.Redirect(Request.Path + "?k=" + Server.UrlEncode(Request.QueryString["k"] ?? ""));
        }
    }
}

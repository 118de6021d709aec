/*
 * Lets the tool pane edit one yes-or-no setting, KeepFacets, of the selected QueryFacets web part.
 * When the pane is drawn, a checkbox shows the part's current value. When changes are applied, the
 * posted form is read back into the part. Both steps use one form-field name, which is built
 * during Init. Syncing and cancelling do nothing.
 */
namespace SemanticSearch.QueryFacets
{
    using System;
    using System.Web.UI;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebPartPages;

    /// <summary>
    /// Toolpart that configures whether the facets are kept
    /// </summary>
    public class QueryFacetsToolPart : ToolPart
    {
        private string mKeepFacets;

        private void QueryFacetsToolPart_Init(object sender, EventArgs e)
        {
            // This is the only place the shared field name is set, so Init must run before render
            // or apply. The UniqueID prefix keeps the name apart from other controls' fields.
            mKeepFacets = UniqueID + "mKeepFacets";
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public QueryFacetsToolPart()
        {
            Title = "QueryFacets Webpart settings";
            Init += new EventHandler(QueryFacetsToolPart_Init);
        }

        /// <summary>
        /// Apply changes
        /// </summary>
        public override void ApplyChanges()
        {
            QueryFacets webPart = (QueryFacets)ParentToolPane.SelectedWebPart;

            // Browsers post a checkbox only when it is checked, with "on" as the default value, so
            // a missing field means false. The null test also keeps ToLower from running on null.
            webPart.KeepFacets = Page.Request.Form[mKeepFacets] != null && Page.Request.Form[mKeepFacets].ToLower().Equals("on");
        }

        /// <summary>
        /// Sync changes from webpart to toolpart
        /// </summary>
        public override void SyncChanges()
        {
        }

        /// <summary>
        /// Cancel changes
        /// </summary>
        public override void CancelChanges()
        {
        }

        /// <summary>
        /// Render toolpart
        /// </summary>
        /// <param name="output">html output</param>
        protected override void RenderToolPart(HtmlTextWriter output)
        {
            QueryFacets webPart = (QueryFacets)ParentToolPane.SelectedWebPart;
            var localizedKeepFacets = SPUtility.GetLocalizedString("$Resources:sems_webpart_keepfacets",
                                "SemanticSearchJSResources", SPContext.Current.Web.Language);

            output.Write("<div style=\"margin-top: 10px;\">");

            string isKeepFacets = webPart.KeepFacets ? "checked=\"true\"" : "";
            // The name attribute has to match mKeepFacets, or ApplyChanges never finds the posted
            // value.
            output.Write(string.Format("<input type='checkbox' name=\"" + mKeepFacets + "\" id='grasp_mt_keepfacets' {0} />", isKeepFacets));
            output.Write(localizedKeepFacets);
            output.Write("</div>");
           
        }
    }
}

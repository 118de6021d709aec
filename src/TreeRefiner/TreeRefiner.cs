/*
 * Renders a tree refiner as a hidden span of configuration attributes, for the client scripts it
 * registers on the page. The settings live in shared-storage properties whose starting values come
 * from the constructor. TreeRefinerToolPart renders form fields named from its own UniqueID, and
 * its ApplyChanges reads the same names back from the posted form into the web part. RenderWebPart
 * turns SelectedRefinementControls into pipe-separated name=value strings. PreRender registers the
 * script includes and stylesheets once per page.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using System.ComponentModel;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Collections.Generic;
using Microsoft.Office.Server.Search.WebControls;
using System.Xml.XPath;
using System.Xml;
using System.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using Grasp.ServiceLibrary.Data;
using Grasp.ServiceLibrary.Tools;
using Microsoft.Office.Server.Search.Administration;
using System.Linq;
namespace SemanticSearch.TreeRefiner
{
    [ToolboxItemAttribute(false)]
    public class TreeRefiner : RefinementScriptWebPart
    {
        /// <summary>
        /// Used as the constructor default and as the fallback in ApplyChanges when the posted
        /// result limit does not parse as an int.
        /// </summary>
        public const int DEFAULT_RESULT_LIMIT = 200;
        
        /// <summary>
        /// Backing fields for the shared properties below. Their starting values come from the
        /// constructor, not from the DefaultValue attributes, which only describe a default.
        /// </summary>
        private string mTermstoreId;
        private int mResultLimit;
        private string mExtraQueryConstraint;
        private string mResultSource;
        private string mLocation;
        private bool mShowSelectedFacets;
        private string mSearchProxyId;
        private bool mExpandTree;

        [Description("ShowSelectedFacets")]
        [Browsable(false)]
        [Category("Miscellaneous")]
        [DefaultValue("")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyNameAttribute("ShowSelectedFacets")]
        public bool ShowSelectedFacets
        {
            get { return mShowSelectedFacets; }
            set { mShowSelectedFacets = value; }
        }
        [DefaultValue("")]
        [Browsable(false)]
        [Category("Miscellaneous")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyNameAttribute("ResultLimit")]
        [Description("ResultLimit")]
        public int ResultLimit
        {
            get { return mResultLimit; }
            set { mResultLimit = value; }
        }
        [DefaultValue("")]
        [Browsable(false)]
        [Category("Miscellaneous")]
        [Description("ExtraQueryConstraint")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyNameAttribute("ExtraQueryConstraint")]
        public string ExtraQueryConstraint
        {
            get { return mExtraQueryConstraint; }
            set { mExtraQueryConstraint = value; }
        }
        [Description("Termstore")]
        [Browsable(false)]
        [Category("Miscellaneous")]
        [DefaultValue("")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyNameAttribute("Termstore")]
        public string TermStoreId
        {
            get { return mTermstoreId; }
            set { mTermstoreId = value; }
        }

        [FriendlyNameAttribute("Expand tree")]
        [Description("Expand the tree nodes.")]
        [Browsable(false)]
        [Category("Miscellaneous")]
        [DefaultValue("")]
        [WebPartStorage(Storage.Shared)]
        public bool ExpandTree
        {
            get { return mExpandTree; }
            set { mExpandTree = value; }
        }
        [DefaultValue("")]
        [Browsable(false)]
        [Category("Miscellaneous")]
        [Description("ResultSource")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyNameAttribute("ResultSource")]
        public string ResultSource
        {
            get { return mResultSource; }
            set { mResultSource = value; }
        }
        [Description("location")]
        [Browsable(false)]
        [Category("Miscellaneous")]
        [DefaultValue("LocalSearchIndex")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyNameAttribute("location")]
        public string Location
        {
            get { return mLocation; }
            set { mLocation = value; }
        }
        [Category("Miscellaneous")]
        [Description("Search Proxy Name")]
        [Browsable(false)]
        [DefaultValue("")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyNameAttribute("Search Proxy Name")]
        public string SearchProxyId
        {
            get { return mSearchProxyId; }
            set { mSearchProxyId = value; }
        }

        public TreeRefiner()
        {
            // The Guid.Empty string means no term store was chosen. RenderToolPart then preselects
            // the first term store of the taxonomy session.
            mTermstoreId = Guid.Empty.ToString();
            mResultLimit = DEFAULT_RESULT_LIMIT;
            // The token is stored as is and only goes through UserTools.replaceQueryVariables when
            // RenderWebPart builds the markup.
            mExtraQueryConstraint = "{searchboxquery}";
            mResultSource = "";
            mLocation = "LocalSearchIndex";
            mShowSelectedFacets = true;
            mSearchProxyId = "";
            mExpandTree = true;
            this.EnableViewState = true;
            // ChromeType None renders the part without a title bar or border.
            this.ChromeType = PartChromeType.None;
            this.PreRender += new EventHandler(WebPart_ClientScript_PreRender);
        }
        /// <summary>
        /// Returns true as soon as any /FilterCategories/Category element has a Type attribute
        /// equal to the taxonomy filter generator type name. GetAttribute returns an empty string
        /// when the attribute is missing, so such categories never match. Malformed XML makes
        /// LoadXml throw.
        /// </summary>
        private bool hasMMDFacetConfig(string xml)
        {
            XmlDocument doc = new XmlDocument();
            XPathNavigator nav = doc.CreateNavigator();
            doc.LoadXml(xml);
            var it = nav.Select("/FilterCategories/Category");
            while (it.MoveNext())
            {
                if (it.Current.GetAttribute("Type", "") == "Microsoft.Office.Server.Search.WebControls.TaxonomyFilterGenerator")
                {
                    return true;
                }
            }
            return false;
        }
        protected override void RenderWebPart(HtmlTextWriter output)
        {
            // The generated HTML goes into this literal, added at index 0 of Controls, and is also
            // written straight to output.
            LiteralControl ltrl = new LiteralControl();
            Controls.AddAt(0, ltrl);

            string selectedFacetsString = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:sems_selectedfacets", "SemanticSearchJSResources", Microsoft.SharePoint.SPContext.Current.Web.Language);            
            var selected = new Dictionary<string, SelectionType>();
            var displayNameMapping = new Dictionary<string, string>();

            bool is_multiselect = false;
            // Dictionary.Add throws ArgumentException if two controls share a propertyName. A
            // render template id containing "Filter_MultiValue" marks that refiner MULTISELECT,
            // and any one such refiner sets is_multiselect for the whole part.
            foreach (RefinementControl refinementControl in SelectedRefinementControls)
            {
                displayNameMapping.Add(refinementControl.propertyName, refinementControl.overrideDisplayName);
                string template = refinementControl.renderTemplateId;
                if (template.Contains("Filter_MultiValue"))
                {
                    selected.Add(refinementControl.propertyName, SelectionType.MULTISELECT);
                    is_multiselect = true;
                }
                else
                {
                    selected.Add(refinementControl.propertyName, SelectionType.DEFAULT);
                }
            }
            string selectedFacetsValue = "";
            bool is_first = true;
            // Joins the entries in dictionary enumeration order with "|". For example, a
            // multi-value Author refiner and a FileType refiner give Author=MULTISELECT and
            // FileType=DEFAULT joined by "|". The enum prints as its member name, and no selection
            // gives an empty string.
            foreach (string facetname in selected.Keys)
            {
                if (!is_first)
                    selectedFacetsValue += "|";
                selectedFacetsValue += facetname + "=" + selected[facetname];
                is_first = false;
            }

            string refinerDisplayNamesString = "";
            is_first = true;
            // Same joining for display names, e.g. Author=Written by. A null overrideDisplayName
            // concatenates as empty, which gives "Author=".
            foreach (string facetname in displayNameMapping.Keys)
            {
                if (!is_first)
                    refinerDisplayNamesString += "|";
                refinerDisplayNamesString += facetname + "=" + displayNameMapping[facetname];
                is_first = false;
            }


            // useDefaultConfig is always "true", and accuracyIndex below is always 0.
            string useDefaultConfig = "true";
            // A fresh GUID on each render gives every instance and request its own div id. The
            // loader image id is that GUID prefixed with ajax_loader_.
            string uniqueId = Guid.NewGuid().ToString();
            string tmpl = @"<div class=""grasp_treerefiner_outer grasp_refiner_outer"">
<img src=""/_layouts/15/SemanticSearch/Css/Images/ajax-loader.gif"" id=""ajax_loader_{0}"" style=""display:none;""/>
<div class=""grasp_tree_refiner grasp_refiner""  id=""{0}"">
<span style=""display:none;"" 
  useDefaultConfig=""{1}"" 
  numOfResults=""{2}"" 
  accuracyIndex=""{3}""
  refinersUsed=""{4}""
  multiselect=""{5}""
  webpartWidth=""{6}""
  refinerLabelsUsed=""{7}""
  extraQueryConstraints=""{8}""
  showSelectedFacets=""{9}""
  resultsource = ""{10}""
  location = ""{11}""
  searchProxyId = ""{12}""
  termstoreId = ""{13}""
  expandtree = ""{14}"">
  </span>
</div>
</div>";
            // SecurityElement.Escape turns &, <, >, " and ' into XML entities, so free-text values
            // cannot break out of the quoted attributes. Bools print as True or False and
            // ResultLimit prints as a plain number.
            string html = String.Format(
                tmpl,
                uniqueId,
                useDefaultConfig,
                ResultLimit,
                0,
                SecurityElement.Escape(selectedFacetsValue),
                is_multiselect,
                SecurityElement.Escape(this.Width),
                SecurityElement.Escape(refinerDisplayNamesString),
                SecurityElement.Escape(UserTools.replaceQueryVariables(mExtraQueryConstraint)),
                mShowSelectedFacets,
                SecurityElement.Escape(mResultSource),
                SecurityElement.Escape(mLocation),
                SecurityElement.Escape(mSearchProxyId),
                SecurityElement.Escape(mTermstoreId),
                mExpandTree);
            ltrl.Text = html;
            output.Write(html);
        }
        private void WebPart_ClientScript_PreRender(object sender, EventArgs e)
        {
            // The include key treerefiner_webpart is registered near the end of this block, so
            // only the first TreeRefiner on a page runs it.
            if (!this.Page.ClientScript.IsClientScriptIncludeRegistered("treerefiner_webpart"))
            {
                SemsLanguage.addLanguageConstants(Page);


                this.Page.ClientScript.RegisterClientScriptInclude("sems_helper", "/_layouts/15/SemanticSearch/Scripts/helper.js");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery211", "/_layouts/15/SemanticSearch/Scripts/jquery-2.1.1.min.js");

                // The plugin scripts, dynatree, qtip and the web part script are registered
                // between setJQuery and unsetjQuery with the key jquery_treerefiner. New includes
                // that belong with them must stay inside that bracket.
                ScriptTools.noConflict(this.Page);
                ScriptTools.setJQuery(this.Page, "jquery_treerefiner");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery211.url", "/_layouts/15/SemanticSearch/Scripts/jquery.url-2.2.1.js");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery211.json", "/_layouts/15/SemanticSearch/Scripts/jquery.json-2.4.min.js");

                this.Page.ClientScript.RegisterClientScriptInclude("jquery-ui211.custom", "/_layouts/15/SemanticSearch/Scripts/dynatree/jquery-ui.custom.js");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery211.cookie", "/_layouts/15/SemanticSearch/Scripts/dynatree/jquery.cookie.js");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery211.dynatree", "/_layouts/15/SemanticSearch/Scripts/dynatree/jquery.dynatree.js");

                this.Page.ClientScript.RegisterClientScriptInclude("jquery211.qtip.min", "/_layouts/15/SemanticSearch/Scripts/jquery.qtip.min.js");
                this.Page.ClientScript.RegisterClientScriptInclude("term_tooltip", "/_layouts/15/SemanticSearch/Scripts/term_tooltip.js");
                this.Page.ClientScript.RegisterClientScriptInclude("treerefiner_webpart", "/_layouts/15/SemanticSearch/Scripts/treerefiner_webpart.js");
                ScriptTools.unsetjQuery(Page, "jquery_treerefiner");
               
                // The stylesheet URLs are absolute, built from the site collection URL. The
                // dynatree stylesheet is taken from the Scripts folder.
                var siteUrl = SPContext.Current.Site.Url;
                CssRegistration.Register(siteUrl + "/_layouts/15/SemanticSearch/Css/treerefiner_webpart.css");
                CssRegistration.Register(siteUrl + "/_layouts/15/SemanticSearch/Css/jquery.qtip.min.css");
                CssRegistration.Register(siteUrl + "/_layouts/15/SemanticSearch/Scripts/dynatree/jquery-ui-autocomplete.css");
            }
        }

        public override ToolPart[] GetToolParts()
        {
            // Copies the base tool parts into an array one longer and appends a
            // TreeRefinerToolPart as the last entry.
            ToolPart[] toolparts = base.GetToolParts();
            ToolPart[] newparts = new ToolPart[toolparts.Length + 1];

            for (int i = 0; i < toolparts.Length; i++)
            {
                newparts[i] = toolparts[i];
            }
            newparts[toolparts.Length] = new TreeRefinerToolPart();
            return newparts;
        }
    }
    /// <summary>
    /// Renders the TreeRefiner settings form in the tool pane and writes the posted values back to
    /// the selected TreeRefiner.
    /// </summary>
    public class TreeRefinerToolPart : Microsoft.SharePoint.WebPartPages.ToolPart
    {
        /// <summary>
        /// These hold form field names, not setting values. RenderToolPart uses them as input names
        /// and ApplyChanges as Request.Form keys, so both sides always agree.
        /// </summary>
        private string mTermstoreId;
        private string mResultLimit;
        private string mExtraQueryConstraint;
        private string mShowSelectedFacets;
        private string mResultSource;
        private string mLocation;
        private string mSearchProxyId;
        private string mExpandTree;
        private void TreeRefinerToolPart_Init(Object sender, EventArgs e)
        {
            // The names are built in Init from UniqueID, which makes them unique per tool part.
            // They must exist before RenderToolPart or ApplyChanges read them.
            mTermstoreId = this.UniqueID + "mTermstoreId";
            mResultLimit = this.UniqueID + "mResultLimit";
            mExtraQueryConstraint = this.UniqueID + "mExtraQueryConstraint";
            mShowSelectedFacets = this.UniqueID + "mShowselectedfacets";
            mResultSource = this.UniqueID + "mResultSource";
            mLocation = this.UniqueID + "mLocation";
            mSearchProxyId = this.UniqueID + "mSearchProxyId";
            mExpandTree = this.UniqueID + "mExpandTree";
        }

        public TreeRefinerToolPart()
        {
            this.Title = "TreeRefiner Webpart settings";
            this.Init += new EventHandler(TreeRefinerToolPart_Init);
        }

        public override void ApplyChanges()
        {
            // The cast throws InvalidCastException if the pane's selected web part is not a
            // TreeRefiner.
            TreeRefiner selectedWebPart = (TreeRefiner)ParentToolPane.SelectedWebPart;
            int resLimit;
            // Unparsable input such as "abc" falls back to 200, and a parsed value such as 80000
            // is capped to 50000.
            var res = int.TryParse(Page.Request.Form[mResultLimit], out resLimit);
            selectedWebPart.ResultLimit = res ? resLimit : TreeRefiner.DEFAULT_RESULT_LIMIT;
            selectedWebPart.ResultLimit = selectedWebPart.ResultLimit > 50000 ? 50000 : selectedWebPart.ResultLimit;
            // Taken as posted, with no fallback to the previous value, unlike ResultSource,
            // Location and SearchProxyId.
            selectedWebPart.ExtraQueryConstraint = Page.Request.Form[mExtraQueryConstraint];
            // A checked checkbox without a value attribute posts "on", and an unchecked one posts
            // nothing, so a missing field reads as false.
            selectedWebPart.ShowSelectedFacets = Page.Request.Form[mShowSelectedFacets] != null ? Page.Request.Form[mShowSelectedFacets].ToLower().Equals("on") : false;
            // The null-coalescing keeps the previous value when the field was not posted, e.g.
            // Location and SearchProxyId when no term store exists and their inputs were not
            // rendered.
            selectedWebPart.ResultSource = Page.Request.Form[mResultSource] ?? selectedWebPart.ResultSource;
            selectedWebPart.Location = Page.Request.Form[mLocation] ?? selectedWebPart.Location;
            selectedWebPart.SearchProxyId = Page.Request.Form[mSearchProxyId] ?? selectedWebPart.SearchProxyId;
            // A missing field stores null. RenderToolPart treats null like Guid.Empty and
            // preselects the first term store.
            selectedWebPart.TermStoreId = Page.Request.Form[mTermstoreId];
            // An unchecked box posts nothing, so the posted location field tells an unchecked box
            // apart from a form where these fields were not rendered. If the checkbox is present
            // the result is its value; if location was posted without it the result is false; if
            // neither was posted the old value stays.
            selectedWebPart.ExpandTree = Page.Request.Form[mExpandTree] != null ? Page.Request.Form[mExpandTree].ToLower().Equals("on") : Page.Request.Form[mLocation] == null && selectedWebPart.ExpandTree;
        }
        public override void SyncChanges()
        {
        }

        public override void CancelChanges()
        {
        }

        protected override void RenderToolPart(System.Web.UI.HtmlTextWriter output)
        {
            // Builds the form in a fixed order: show-selected checkbox, result limit, query
            // textarea and term store select. Location, expand tree and search proxy follow only
            // when a term store exists.
            TreeRefiner selectedWebPart = (TreeRefiner)ParentToolPane.SelectedWebPart;
            
            // Each label is read from the SemanticSearchJSResources resource file in the current
            // web's language.
            string showSelectedFacets = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:sems_webpart_showselectedfacets", "SemanticSearchJSResources", Microsoft.SharePoint.SPContext.Current.Web.Language);
            string resLimit = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:sems_webpart_resultlimit", "SemanticSearchJSResources", Microsoft.SharePoint.SPContext.Current.Web.Language);
            string extraQueryConstraint = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:sems_webpart_query_text", "SemanticSearchJSResources", Microsoft.SharePoint.SPContext.Current.Web.Language);
            string resultSourceId = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:sems_webpart_resultsourceid", "SemanticSearchJSResources", Microsoft.SharePoint.SPContext.Current.Web.Language);
            string location = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:sems_webpart_location", "SemanticSearchJSResources", Microsoft.SharePoint.SPContext.Current.Web.Language); ;
            string searchProxyName = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:sems_webpart_searchProxyName", "SemanticSearchJSResources", Microsoft.SharePoint.SPContext.Current.Web.Language);
            string termStore = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:sems_webpart_termstore", "SemanticSearchJSResources", Microsoft.SharePoint.SPContext.Current.Web.Language);
            string expandTree = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:sems_webpart_expandtree", "SemanticSearchJSResources", Microsoft.SharePoint.SPContext.Current.Web.Language);
            

            output.Write("<div style=\"margin-top: 10px;\">");
            string showSelectedFacetsChecked = selectedWebPart.ShowSelectedFacets ? "checked=\"true\"" : "";
            output.Write(string.Format("<input type='checkbox' name=\"" + mShowSelectedFacets + "\" id='grasp_mt_showselectedfacets' {0} />", showSelectedFacetsChecked));
            output.Write(showSelectedFacets);
            output.Write("</div>");
            
            // Number of results
            output.Write("<div style=\"margin-top: 10px;margin-bottom: 10px;\">");
            // The "(max. 50000)" label matches the cap applied in ApplyChanges.
            output.Write(resLimit + " (max. 50000)");
            output.Write("<input type='text' name=\"" + mResultLimit + "\" id='grasp_treerefiner_resultlimit' value=\"" + SPEncode.HtmlEncode(selectedWebPart.ResultLimit.ToString()) + "\" " + "style=\"width: 100%\"/>");
            output.Write("</div>");

            // Extra query constraint
            output.Write("<div style=\"margin-top: 10px;margin-bottom: 10px;\">");
            output.Write(extraQueryConstraint);
            output.Write("<textarea cols='30' rows='5' name=\"" + mExtraQueryConstraint + "\" id='grasp_treerefiner_extraqueryconstraint' style=\"width: 100%\">"
                + SPEncode.HtmlEncode(selectedWebPart.ExtraQueryConstraint.ToString()) + "</textarea>");
            output.Write("</div>");
            
            var termstoreIdValue = selectedWebPart.TermStoreId;
            // Writes the stored id into an HTML comment before a posted value can replace it in
            // termstoreIdValue.
            output.Write("<!-- termstoreIdValue: " + SPEncode.HtmlEncode(termstoreIdValue) + "-->");
            // The posted value wins, so a store picked in the select, whose onchange calls
            // __doPostBack, stays selected on the re-rendered form.
            if (Page.Request.Form[mTermstoreId] != null)
            {
                termstoreIdValue = Page.Request.Form[mTermstoreId];
            }
            TaxonomySession taxonomysession = new TaxonomySession(SPContext.Current.Site);
            output.Write("<div style=\"margin-top: 10px;\">");
            output.Write(termStore + "<br /><select name=\"" + mTermstoreId + "\" id='grasp_treeview_webpart_termstoreid' onchange='javascript: __doPostBack();' style=\"width: 100%\">");
            // With no term stores the select is closed empty, and the location, expand-tree and
            // proxy fields are skipped. ApplyChanges then keeps the old Location and ExpandTree.
            if (taxonomysession.TermStores.Count == 0)
            {
                output.Write("</select>No termstore available!</div>");
            }
            else
            {
                // A null or Guid.Empty id is replaced with the first store's id, so exactly one
                // option can match below.
                if (termstoreIdValue == null || termstoreIdValue.Equals(Guid.Empty.ToString()))
                {
                    termstoreIdValue = taxonomysession.TermStores[0].Id.ToString();
                }
                foreach (TermStore ts in taxonomysession.TermStores)
                {
                    // Ids are compared as strings, in the same Guid.ToString format used for the
                    // option values.
                    string selected = termstoreIdValue.Equals(ts.Id.ToString()) ? "selected=\"true\"" : "";
                    output.Write("<option name=\"" + SPEncode.HtmlEncode(ts.Name) + "\" value=\"" + SPEncode.HtmlEncode(ts.Id.ToString()) + "\" " + selected + ">");
                    output.Write(SPEncode.HtmlEncode(ts.Name) + "</option>");
                }
                output.Write("</select>");
                output.Write("</div>");
                // An id that matches no store, such as a store that no longer exists, falls back
                // to the first store.
                TermStore selectedTermStore = taxonomysession.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termstoreIdValue));
                if (selectedTermStore == null)
                {
                    output.Write("<!-- selectedTermStore == null!!! -->");
                    selectedTermStore = taxonomysession.TermStores[0];
                }
                else
                {
                    output.Write("<!-- selectedTermStore =" + selectedTermStore.Id.ToString() + " -->");
                }
                // Location
                output.Write("<div style=\"margin-top: 10px;margin-bottom: 10px;\">");
                output.Write(location);
                // Prefilled with the current Location. Its posted presence is what ApplyChanges
                // uses to read the expand-tree checkbox.
                output.Write("<input type='text' name=\"" + mLocation + "\" id='grasp_treerefiner_location' style=\"width: 100%\" value=\"" + SPEncode.HtmlEncode(selectedWebPart.Location.ToString()) + "\"/>");
                output.Write("</div>");

                //Expand tree
                output.Write("<div style=\"margin-top: 10px;\">");
            // The checkbox state comes from the web part.
            string expandTreeChecked = selectedWebPart.ExpandTree ? "checked=\"true\"" : "";
            output.Write(string.Format("<input type='checkbox' name=\"" + mExpandTree + "\" id='grasp_treeview_webpart_expandtree' {0} />", expandTreeChecked));
            output.Write(expandTree);
            output.Write("</div>");

                // Search proxy
                var searchProxyId = selectedWebPart.SearchProxyId;
                // Lists every application proxy of the farm's search query service proxy as an
                // option, valued by its Id.
                SearchQueryAndSiteSettingsServiceProxy searchQSS_Proxy = SPFarm.Local.ServiceProxies.GetValue<SearchQueryAndSiteSettingsServiceProxy>();
                SPServiceApplicationProxyCollection proxies = searchQSS_Proxy.ApplicationProxies;
                var spappproxyenum = proxies.GetEnumerator();
                output.Write("<div style=\"margin-top: 10px;\">");
                output.Write(searchProxyName + "<br />");
                output.Write("<select name=\"" + mSearchProxyId + "\" id='grasp_treerefiner_searchproxyname' onchange='javascript: __doPostBack();' style=\"width: 100%\">");
                while (spappproxyenum.MoveNext())
                {
                    SPServiceApplicationProxy curr = spappproxyenum.Current;
                    // With the default empty SearchProxyId no option matches, so the browser shows
                    // the first one, and that one is posted on the next apply.
                    string selected = searchProxyId.Equals(curr.Id.ToString()) ? "selected=\"true\"" : "";
                    output.Write("<option name=\"" + SPEncode.HtmlEncode(curr.DisplayName) +
                        "\" value=\"" + SPEncode.HtmlEncode(curr.Id.ToString()) + "\" " + selected + ">");
                    output.Write(SPEncode.HtmlEncode(curr.DisplayName) + "</option>");
                }
                output.Write("</select>");
                output.Write("</div>");
                output.Write("<br />");

            }
        }
    }
}

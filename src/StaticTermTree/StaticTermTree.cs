/*
 * A search refinement web part that writes one hidden placeholder per term set linked to the
 * page's selected refiners, for client scripts registered in PreRender to read and turn into
 * trees. RenderWebPart first reads the selected refinement controls into selection types and
 * display names. It then resolves term sets, either from the configured Termset id or, if none is
 * set, from root-web taxonomy fields whose names match a refiner. Each resolved term set becomes a
 * div whose span attributes carry the term set, term store, property and display settings.
 * Settings are personalized properties, edited through a tool part appended to the base ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.Office.Server.Search.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Taxonomy.Generic;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.WebControls;


namespace SemanticSearch.StaticTermTree
{
    [System.ComponentModel.ToolboxItemAttribute(false)]
    public class StaticTermTree : Microsoft.Office.Server.Search.WebControls.RefinementScriptWebPart
    {
        /// <summary>
        /// Initial ResultLimit set by the constructor; it reaches the client through the
        /// resultlimit attribute.
        /// </summary>
        public const int DEFAULT_RESULT_LIMIT = 200;
        #region settings
        private String mTermstore;
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.Category("Miscellaneous")]
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.ComponentModel.DefaultValue("")]
        [FriendlyName("Termstore")]
        [System.ComponentModel.Description("Termstore")]
        public String TermStore
        {
            get { return mTermstore; }
            set { mTermstore = value; }
        }


        private String mGroup;
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.Category("Miscellaneous")]
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.ComponentModel.DefaultValue("")]
        [FriendlyName("GroupName")]
        [System.ComponentModel.Description("Group name")]
        public String Group
        {
            get { return mGroup; }
            set { mGroup = value; }
        }


        /// <summary>
        /// Holds a term set Guid as text; RenderWebPart uses it only when it is non-empty and
        /// differs from the default Guid string.
        /// </summary>
        private String mTermset;
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.Category("Miscellaneous")]
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.ComponentModel.DefaultValue("")]
        [FriendlyName("Termset")]
        [System.ComponentModel.Description("Termset")]
        public String Termset
        {
            get { return mTermset; }
            set { mTermset = value; }
        }

        /// <summary>
        /// This and the settings below are only passed to the client as span attributes;
        /// String.Format renders bools as True or False.
        /// </summary>
        private bool mHideTerms;
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.Category("Miscellaneous")]
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.ComponentModel.DefaultValue("")]
        [FriendlyName("Hide terms without search results")]
        [System.ComponentModel.Description("Show only terms that appear in the search results.")]
        public bool HideTerms
        {
            get { return mHideTerms; }
            set { mHideTerms = value; }
        }

        private bool mShowResultCount;
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.Category("Miscellaneous")]
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.ComponentModel.DefaultValue("")]
        [FriendlyName("Show result count")]
        [System.ComponentModel.Description("Display the number of results per term.")]
        public bool ShowResultCount
        {
            get { return mShowResultCount; }
            set { mShowResultCount = value; }
        }

        private int mResultLimit;
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.Category("Miscellaneous")]
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.ComponentModel.DefaultValue("")]
        [FriendlyName("ResultLimit")]
        [System.ComponentModel.Description("ResultLimit")]
        public int ResultLimit
        {
            get { return mResultLimit; }
            set { mResultLimit = value; }
        }

      
        /// <summary>
        /// The constructor's default is "{searchboxquery}"; at render time the value goes through
        /// UserTools.replaceQueryVariables and then SecurityElement.Escape before it is placed in
        /// the attribute.
        /// </summary>
        private String mExtraQueryConstraint;
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.Category("Miscellaneous")]
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.ComponentModel.DefaultValue("")]
        [FriendlyName("ExtraQueryConstraint")]
        [System.ComponentModel.Description("ExtraQueryConstraint")]
        public String ExtraQueryConstraint
        {
            get { return mExtraQueryConstraint; }
            set { mExtraQueryConstraint = value; }
        }


        private string mResultSource;
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.Category("Miscellaneous")]
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.ComponentModel.DefaultValue("")]
        [FriendlyName("ResultSource")]
        [System.ComponentModel.Description("ResultSource")]
        public String ResultSource
        {
            get { return mResultSource; }
            set { mResultSource = value; }
        }

        private Boolean mAggregateResultCount;
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.Category("Miscellaneous")]
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.ComponentModel.DefaultValue("")]
        [FriendlyName("Aggregate result count")]
        [System.ComponentModel.Description("Aggregate the number of results per term along the term hierarchy.")]
        public Boolean AggregateResultCount
        {
            get { return mAggregateResultCount; }
            set { mAggregateResultCount = value; }
        }

        private bool mExpandTree;
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.Category("Miscellaneous")]
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.ComponentModel.DefaultValue("")]
        [FriendlyName("Expand tree")]
        [System.ComponentModel.Description("Expand the tree nodes.")]
        public Boolean ExpandTree
        {
            get { return mExpandTree; }
            set { mExpandTree = value; }
        }

        #endregion

        /// <summary>
        /// Overridden without calling base, so the base class builds no child controls; the markup
        /// is produced in RenderWebPart instead.
        /// </summary>
        protected override void CreateChildControls()
        {
        }

        protected override void RenderWebPart(HtmlTextWriter output)
        {
            // The literal is put first in Controls and later gets the same markup that is written
            // straight to output at the end of this method.
            LiteralControl lc = new LiteralControl();

            this.Controls.AddAt(0, lc);

            //Loads all properties which are currently used for refinement
            Dictionary<String, Grasp.ServiceLibrary.Data.SelectionType> selectionTypes = new Dictionary<String, Grasp.ServiceLibrary.Data.SelectionType>();
            Dictionary<String, Microsoft.SharePoint.Taxonomy.TermSet> termSets = new Dictionary<String, Microsoft.SharePoint.Taxonomy.TermSet>();
            Dictionary<String, String> displayOverrides = new Dictionary<String, String>();

            // Must run first, because both term set readers choose keys by what is in
            // selectionTypes, and the display name lookup below relies on displayOverrides having
            // the same keys.
            readSelectedProperties(selectionTypes, displayOverrides);

            // A configured id selects readTermSetFromSettings. Null, empty or the default Guid
            // string falls back to scanning taxonomy fields.
            if (Termset != null && !Termset.Equals("") && (!(new Guid().ToString().Equals(Termset))))
            {
                //read term set from web part configuration
                readTermSetFromSettings(selectionTypes, termSets);
            }
            else
            {
                //Only needed, when the term set is not configured in the web part configuration.
                //read term sets for taxonomy fields
                readTermSetsFromTaxonomyFields(selectionTypes, termSets);
            }

            //Render controls
            String output_string = "";
            // Each entry yields one tree block. If no term set was resolved the output is empty,
            // and the literal and the writer both get an empty string.
            foreach (String termDataKey in termSets.Keys)
            {
                TermSet termSet = termSets[termDataKey];

                // A fresh Guid on each render gives each tree div a distinct id, and the loader
                // image id ajax_loader_{0} is tied to that same value.
                String divID = Guid.NewGuid().ToString();

                string displayName = "";
                // A term set key is either a refiner name itself or a name whose owstaxId form is
                // the refiner. displayOverrides holds the same keys as selectionTypes, so these
                // lookups cannot miss, and the name stays empty when neither form matches.
                if (selectionTypes.ContainsKey(termDataKey))
                {
                    displayName = displayOverrides[termDataKey];
                }
                else if (selectionTypes.ContainsKey("owstaxId" + termDataKey))
                {
                    displayName = displayOverrides["owstaxId" + termDataKey];
                }

                //Create output
                output_string += String.Format(@"<div class=""grasp_static_tree_outer grasp_refiner_outer"">
<div class=""grasp_static_tree_propertyname"">{4}</div>
<img src=""/_layouts/15/SemanticSearch/Css/Images/ajax-loader.gif"" id=""ajax_loader_{0}"" style=""display:none;""/>
<div class=""grasp_static_tree grasp_refiner grasp_term_tree_view_dynatree""  id=""{0}"">
<span style=""display:none;"" 
  termsets=""{1}"" 
  termstores=""{2}""
  property=""{3}""
  hideTerms=""{5}""
  showResultCount=""{6}""
  aggregateresultcount=""{7}""
  resultlimit = ""{8}""
  extraqueryconstraint = ""{9}""
  resultsource = ""{10}""
  expandtree = ""{11}""></span></div>
</div>", divID, termSet.Id.ToString(), termSet.TermStore.Id, termDataKey, displayName, mHideTerms, mShowResultCount, mAggregateResultCount, mResultLimit, System.Security.SecurityElement.Escape(Grasp.ServiceLibrary.Data.UserTools.replaceQueryVariables(mExtraQueryConstraint)), mResultSource, mExpandTree);
            }

            lc.Text = output_string;

            output.Write(output_string);
        }

        private void readTermSetFromSettings(Dictionary<String, Grasp.ServiceLibrary.Data.SelectionType> selectionTypes, Dictionary<String, Microsoft.SharePoint.Taxonomy.TermSet> termSets)
        {
            // Only the first selected refiner receives the configured term set, e.g. refiners A
            // and B give one entry keyed A. With no refiners selected, key is null and nothing is
            // added.
            TermSet ts = null;
            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
            String key = selectionTypes.Keys.FirstOrDefault();
            foreach (TermStore tStore in session.TermStores)
            {
                // new Guid(Termset) throws FormatException if the setting is not Guid text. The
                // loop stops at the first term store that contains the set.
                ts = tStore.GetTermSet(new Guid(Termset));

                if (ts != null)
                {
                    break;
                }
            }

            if (ts != null && key != null)
            {
                termSets.Add(key, ts);
            }
        }

        /// <summary>
        /// Looks only at site columns of the root web. For each taxonomy field, its internal name
        /// and its owstaxId form are checked on their own, so one field can add two entries and so
        /// two trees.
        /// </summary>
        private void readTermSetsFromTaxonomyFields(Dictionary<String, Grasp.ServiceLibrary.Data.SelectionType> selectionTypes, Dictionary<String, Microsoft.SharePoint.Taxonomy.TermSet> termSets)
        {
            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
            SPSite site = SPContext.Current.Site;
            SPFieldCollection fieldCollection = site.RootWeb.Fields;

            foreach (SPField field in fieldCollection)
            {
                //Check if field is taxonomy field
                if (field is TaxonomyField)
                {
                    TaxonomyField tf = (TaxonomyField)field;

                    //Check if field is used for refinement
                    if (selectionTypes.ContainsKey(tf.InternalName))
                    {
                        //Get term set
                        Guid termSetId = tf.TermSetId;

                        foreach (TermStore termStore in session.TermStores)
                        {
                            //only refiners leading to termsets are allowed
                            if (!termSets.ContainsKey(tf.InternalName) && termStore.GetTermSet(termSetId) != null)
                            {
                                termSets.Add(tf.InternalName, termStore.GetTermSet(termSetId));
                            }
                        }
                    }
                    if (selectionTypes.ContainsKey("owstaxId" + Grasp.ServiceLibrary.Data.FacetNode.convertFieldNameToMMD(tf.InternalName)))
                    {
                        //Get term set
                        Guid termSetId = tf.TermSetId;

                        // The owstaxId key is built from the field name converted by
                        // FacetNode.convertFieldNameToMMD, so it differs from the plain internal
                        // name used above.
                        String mmddata = "owstaxId" + Grasp.ServiceLibrary.Data.FacetNode.convertFieldNameToMMD(tf.InternalName);
                        foreach (TermStore termStore in session.TermStores)
                        {
                            //only refiners leading to termsets are allowed
                            if (!termSets.ContainsKey(mmddata) && termStore.GetTermSet(termSetId) != null)
                            {
                                termSets.Add(mmddata, termStore.GetTermSet(termSetId));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills both dictionaries from the refiners selected on the base web part, keyed by
        /// property name. A repeated property name would make Add throw.
        /// </summary>
        private void readSelectedProperties(Dictionary<String, Grasp.ServiceLibrary.Data.SelectionType> selectionTypes, Dictionary<String, String> displayOverrides)
        {
            RefinementControl[] rcs = this.SelectedRefinementControls;

            foreach (RefinementControl rc in rcs)
            {
                displayOverrides.Add(rc.propertyName, rc.overrideDisplayName);

                String renderTemplateId = rc.renderTemplateId;

                // Any render template id that contains Filter_MultiValue marks the refiner as
                // multi-select; every other template maps to DEFAULT.
                if (renderTemplateId.Contains("Filter_MultiValue"))
                {

                    selectionTypes.Add(rc.propertyName, Grasp.ServiceLibrary.Data.SelectionType.MULTISELECT);
                }
                else
                {
                    selectionTypes.Add(rc.propertyName, Grasp.ServiceLibrary.Data.SelectionType.DEFAULT);
                }
            }
        }

        /// <summary>
        /// Sets defaults for settings that have no stored value, and hooks PreRender so that client
        /// scripts are registered before the page renders.
        /// </summary>
        public StaticTermTree()
        {
            this.mTermstore = new Guid().ToString();
            this.mGroup = new Guid().ToString();
            this.mTermset = "";
            this.mHideTerms = false;
            this.mShowResultCount = true;
            this.mResultLimit = DEFAULT_RESULT_LIMIT;
            this.mExtraQueryConstraint = "{searchboxquery}";
            this.mResultSource = "";
            this.mAggregateResultCount = true;
            this.mExpandTree = true;
            // Each instance adds its own handler. The guard inside the handler limits registration
            // to one per page.
            PreRender += new EventHandler(WebPart_ClientScript_PreRender);
        }

        /// <summary>
        /// The guard key is the last script include registered in this block, so a second instance
        /// on the same page finds it already there and skips everything, the CSS included.
        /// </summary>
        private void WebPart_ClientScript_PreRender(Object sender, EventArgs e)
        {
            if (!Page.ClientScript.IsClientScriptIncludeRegistered("statictermtree_webpart"))
            {
                // The language constants are registered first, so SEMANTICSEARCH.lang is already
                // defined when the tree scripts load.
                SemsLanguage.addLanguageConstants(this.Page);
                Page.ClientScript.RegisterClientScriptInclude("sems_helper", "/_layouts/15/SemanticSearch/Scripts/helper.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery211", "/_layouts/15/SemanticSearch/Scripts/jquery-2.1.1.min.js");

                // The plugin includes below are registered after the jQuery include and between
                // the setJQuery and unsetjQuery calls that share the name jquery_statictree;
                // moving them outside that span changes the order they are added to the page.
                Grasp.ServiceLibrary.Tools.ScriptTools.noConflict(this.Page);
                Grasp.ServiceLibrary.Tools.ScriptTools.setJQuery(this.Page, "jquery_statictree");

                

                Page.ClientScript.RegisterClientScriptInclude("jquery211.url", "/_layouts/15/SemanticSearch/Scripts/jquery.url-2.2.1.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery211.json", "/_layouts/15/SemanticSearch/Scripts/jquery.json-2.4.min.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery-ui211.custom", "/_layouts/15/SemanticSearch/Scripts/dynatree/jquery-ui.custom.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery211.cookie", "/_layouts/15/SemanticSearch/Scripts/dynatree/jquery.cookie.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery211.dynatree", "/_layouts/15/SemanticSearch/Scripts/dynatree/jquery.dynatree.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery211.qtip.min", "/_layouts/15/SemanticSearch/Scripts/jquery.qtip.min.js");
                Page.ClientScript.RegisterClientScriptInclude("term_tooltip", "/_layouts/15/SemanticSearch/Scripts/term_tooltip.js");
                Page.ClientScript.RegisterClientScriptInclude("statictermtree_webpart", "/_layouts/15/SemanticSearch/Scripts/statictermtree_webpart.js");

                Grasp.ServiceLibrary.Tools.ScriptTools.unsetjQuery(this.Page, "jquery_statictree");

                //Css
                String siteUrl = SPContext.Current.Site.Url;
                CssRegistration.Register(siteUrl + @"/_layouts/15/SemanticSearch/Css/statictermtree_webpart.css");
                CssRegistration.Register(siteUrl + @"/_layouts/15/SemanticSearch/Css/jquery.qtip.min.css");
                CssRegistration.Register(siteUrl + @"/_layouts/15/SemanticSearch/Scripts/dynatree/jquery-ui-autocomplete.css");
            }
        }

        /// <summary>
        /// Copies the base tool parts and appends StaticTreeToolPart last, e.g. three base parts
        /// give an array of four with the custom part at index 3.
        /// </summary>
        public override ToolPart[] GetToolParts()
        {
            ToolPart[] baseToolParts = base.GetToolParts();
            ToolPart[] customToolParts = new ToolPart[baseToolParts.Length + 1];

            for (int i = 0; i < baseToolParts.Length; i++)
            {
                customToolParts[i] = baseToolParts[i];
            }

            customToolParts[baseToolParts.Length] = new StaticTreeToolPart();

            return customToolParts;
        }
    }
}

/*
 * Renders the web part's front end through a user control whose properties forward to the owning
 * web part's settings, or give fixed defaults when no web part is attached. On load it hides the
 * input panel unless ShowInputField is set. It then writes all settings into a hidden field as
 * JSON for the page's scripts. Before rendering it registers the script includes and style sheets
 * once per page.
 */
using Grasp.ServiceLibrary.Tools;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Newtonsoft.Json;
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace SemanticSearch.MatchingTerms
{
    public class MatchingTermsUserControl : UserControl
    {
        protected HiddenField jsonData;
        protected Panel ControlPanel;
        protected Button SearchForTerm;
        protected Panel MatchingTermsView;

        /// <summary>
        /// Set by the web part in CreateChildControls; null when the control is used on its own,
        /// which makes each getter below return its default.
        /// </summary>
        public MatchingTerms WebPartControl { get; set; }

        public string URL
        {
            get
            {
                if (this.WebPartControl != null)
                {
                    return this.WebPartControl.URL;
                }
                else
                {
                    return SPContext.Current.Site.ServerRelativeUrl.TrimEnd('/') + MatchingTerms.DEFAULT_URL_TEMPLATE;
                }
            }
        }

        public string Termstore
        {
            get
            {
                if (this.WebPartControl != null)
                {
                    return this.WebPartControl.TermStore;
                }
                else
                {
                    // Without a web part, the first term store's name is read directly on each
                    // access.
                    Microsoft.SharePoint.Taxonomy.TaxonomySession ts = new Microsoft.SharePoint.Taxonomy.TaxonomySession(SPContext.Current.Site);
                    return ts.TermStores[0].Name;
                }
            }
        }

        public string Group
        {
            get
            {
                if (this.WebPartControl != null)
                {
                    return this.WebPartControl.Group;
                }
                else
                {
                    return Guid.Empty.ToString();
                }
            }
        }

        public string TermSet
        {
            get
            {
                if (this.WebPartControl != null)
                {
                    return this.WebPartControl.TermSet;
                }
                else
                {
                    return Guid.Empty.ToString();
                }
            }
        }

        public string Term
        {
            get
            {
                if (this.WebPartControl != null)
                {
                    return this.WebPartControl.Term;
                }
                else
                {
                    return "";
                }
            }
        }

        public Int32 ResultLimit
        {
            get
            {
                if (this.WebPartControl != null)
                {
                    return this.WebPartControl.ResultLimit;
                }
                else
                {
                    return MatchingTerms.DEFAULT_RESULT_LIMIT;
                }
            }
        }

        public bool ShowOnlyUsedTerms
        {
            get
            {
                if (this.WebPartControl != null)
                {
                    return this.WebPartControl.ShowOnlyUsedTerms;
                }
                else
                {
                    // This default is false, while a new web part starts with ShowOnlyUsedTerms
                    // true, so the two paths differ.
                    return false;
                }
            }
        }

        public bool ShowInputField
        {
            get
            {
                if (this.WebPartControl != null)
                {
                    return this.WebPartControl.ShowInputField;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The JSON keys are written exactly as named below, mixed case included. For a new web
        /// part the value holds group and termSet as the Guid.Empty string, ResultLimit 20 and
        /// ShowOnlyUsedTerms true.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!this.ShowInputField)
            {
                this.ControlPanel.Visible = false;
            }

            this.jsonData.Value = JsonConvert.SerializeObject(new
            {
                termstore = this.Termstore,
                group = this.Group,
                termSet = this.TermSet,
                term = this.Term,
                URL = this.URL,
                ResultLimit = this.ResultLimit,
                ShowOnlyUsedTerms = this.ShowOnlyUsedTerms,
                ShowInputField = this.ShowInputField
            });

            
        }
        public MatchingTermsUserControl()
        {
            // Hooked in the constructor so registration runs for every instance, whether loaded by
            // the web part or placed on a page directly.
            this.PreRender += new EventHandler(WebPart_ClientScript_PreRender);
        }
       
        protected void SearchForTerm_Click(object sender, EventArgs e)
        {
        }

        #region Private/Protected Methods and Event Handlers

        private void WebPart_ClientScript_PreRender(object sender, EventArgs e)
        {
            // Register our client scripts, if they haven't been registered already in the page.

            if (!this.Page.ClientScript.IsClientScriptIncludeRegistered("matchingterms_webpart"))
            {
                SemsLanguage.addLanguageConstants(this.Page);
                this.Page.ClientScript.RegisterClientScriptInclude("sems_helper", "/_layouts/15/SemanticSearch/Scripts/helper.js");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery211", "/_layouts/15/SemanticSearch/Scripts/jquery-2.1.1.min.js");
                // The plugin includes below are registered between the setJQuery and unsetjQuery
                // calls with the same key, after helper.js and jQuery; the page writes includes in
                // registration order, so new scripts must keep this position.
                ScriptTools.noConflict(this.Page);
                ScriptTools.setJQuery(this.Page, "jquery_matchingterms");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery211.url", "/_layouts/15/SemanticSearch/Scripts/jquery.url-2.2.1.js");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery211.json", "/_layouts/15/SemanticSearch/Scripts/jquery.json-2.4.min.js");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery211.qtip.min", "/_layouts/15/SemanticSearch/Scripts/jquery.qtip.min.js");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery-ui211.custom", "/_layouts/15/SemanticSearch/Scripts/dynatree/jquery-ui.custom.js");
                this.Page.ClientScript.RegisterClientScriptInclude("term_tooltip", "/_layouts/15/SemanticSearch/Scripts/term_tooltip.js");
                this.Page.ClientScript.RegisterClientScriptInclude("matchingterms_webpart", "/_layouts/15/SemanticSearch/Scripts/matchingterms_webpart.js");

                ScriptTools.unsetjQuery(this.Page, "jquery_matchingterms");

                // Style sheets are registered with the absolute site URL, while the scripts use
                // root-relative paths under /_layouts.
                string siteUrl = SPContext.Current.Site.Url;

                CssRegistration.Register(siteUrl + "/_layouts/15/SemanticSearch/Scripts/dynatree/jquery-ui-autocomplete.css");
                CssRegistration.Register(siteUrl + "/_layouts/15/SemanticSearch/Css/matchingterms_webpart.css");
                CssRegistration.Register(siteUrl + "/_layouts/15/SemanticSearch/Css/jquery.qtip.min.css");
               
            }
        }
        #endregion
    }
}

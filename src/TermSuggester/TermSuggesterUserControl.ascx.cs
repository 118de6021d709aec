/*
 * Holds a TermSuggester web part's settings in hidden fields for the page's client scripts, and
 * registers those scripts and stylesheets. Each read-only property forwards to WebPartControl or
 * returns a default while it is unset. Page_Load checks that a term store exists, then
 * updateParameters copies the properties into the hidden fields and resolves the term label to a
 * term Id. Any exception's message goes to the error label instead. A PreRender handler attached
 * in the constructor registers the includes once per page.
 */
using System;
using Microsoft.SharePoint.Taxonomy;
using System.Linq;
using Grasp.ServiceLibrary.Tools;
using System.Drawing;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;

namespace SemanticSearch.TermSuggester
{
    public partial class TermSuggesterUserControl : System.Web.UI.UserControl
    {

        /// <summary>
        /// The owning web part sets this. While it is null, every property below returns its
        /// default.
        /// </summary>
        public TermSuggester WebPartControl { get; set; }

        public string TermStore
        {
            get {
                if (WebPartControl != null)
                {
                    return WebPartControl.TermStore;
                }
                else {
                    return Guid.Empty.ToString();
                }
            }
        }
        public string Group
        {
            get {
                if (WebPartControl != null) {
                    return WebPartControl.Group;
                }
                else
                {
                    return Guid.Empty.ToString();
                }
            }
        }
        public string TermSet
        {
            get {
                if (WebPartControl != null) {
                    return WebPartControl.TermSet;
                }
                else
                {
                    return Guid.Empty.ToString();
                }
            }
        }
        public string Term
        {
            get {
                if (WebPartControl != null) {
                    return WebPartControl.Term;
                }
                else
                {
                    return "";
                }
            }
        }
        public int ResultLimit
        {
            get {
                if (WebPartControl != null) {
                    return WebPartControl.ResultLimit;
                }
                else
                {
                    return TermSuggester.DEFAULT_RESULT_LIMIT;
                }
            }
        }
        public string URL
        {
            get {
                if (WebPartControl != null) {
                    return WebPartControl.URLTemplate;
                }
                else
                {
                    // The default URL is the site's server-relative path without its trailing
                    // slash, followed by the default template. For example, "/sites/a/" gives
                    // "/sites/a" plus DEFAULT_URL_TEMPLATE, and the root "/" gives the template
                    // alone.
                    return SPContext.Current.Site.ServerRelativeUrl.TrimEnd('/') + TermSuggester.DEFAULT_URL_TEMPLATE;
                }
            }
        }
        public bool ShowOnlyUsedTerms
        {
            get
            {
                if (WebPartControl != null)
                {
                    return WebPartControl.ShowOnlyUsedTerms;
                }
                else
                {
                    return false;
                }
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            
            try
            {
                //validate the existing of termstore
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                if (session.TermStores.Count == 0)
                {
                    // Throwing here sends the message to the error label through the catch below
                    // and skips updateParameters, leaving the hidden fields unset.
                    throw new Exception("No termstores available!");
                }
                //Update hidden fields
                updateParameters();
            }
            catch (Exception exception)
            {
                // Exceptions from updateParameters also land here, so a taxonomy failure shows as
                // text in the label.
                grasp_term_suggest_error_label.ForeColor = Color.Red;
                grasp_term_suggest_error_label.Text = exception.Message;
            }
        }

        public TermSuggesterUserControl()
        {
            this.PreRender += new EventHandler(WebPart_ClientScript_PreRender);
        }

        private void WebPart_ClientScript_PreRender(object sender, EventArgs e)
        {
            // The last include registered below serves as the guard key. A second instance of this
            // control on the same page therefore skips the whole block, including the language
            // constants and CSS.
            if (!this.Page.ClientScript.IsClientScriptIncludeRegistered("termsuggester_webpart"))
            {
                SemsLanguage.addLanguageConstants(this.Page);
                // Includes are emitted in registration order, so jQuery precedes the plugins and
                // web part script that use it. The plugin includes sit between the setJQuery and
                // unsetjQuery calls.
                this.Page.ClientScript.RegisterClientScriptInclude("sems_helper", "/_layouts/15/SemanticSearch/Scripts/helper.js");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery211", "/_layouts/15/SemanticSearch/Scripts/jquery-2.1.1.min.js");
                ScriptTools.noConflict(Page);
                ScriptTools.setJQuery(this.Page, "jquery_termsuggester");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery211.url", "/_layouts/15/SemanticSearch/Scripts/jquery.url-2.2.1.js");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery211.json", "/_layouts/15/SemanticSearch/Scripts/jquery.json-2.4.min.js");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery211.qtip.min", "/_layouts/15/SemanticSearch/Scripts/jquery.qtip.min.js");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery-ui211.custom", "/_layouts/15/SemanticSearch/Scripts/dynatree/jquery-ui.custom.js");
                this.Page.ClientScript.RegisterClientScriptInclude("term_tooltip", "/_layouts/15/SemanticSearch/Scripts/term_tooltip.js");
                this.Page.ClientScript.RegisterClientScriptInclude("termsuggester_webpart", "/_layouts/15/SemanticSearch/Scripts/termsuggester_webpart.js");
                ScriptTools.unsetjQuery(this.Page, "jquery_termsuggester");

                string spContextUrl = SPContext.Current.Site.Url;
                // The stylesheets use the absolute site URL, while the scripts use server-root
                // paths.
                CssRegistration.Register(spContextUrl + "/_layouts/15/SemanticSearch/Css/jquery-ui-autocomplete.css");
                CssRegistration.Register(spContextUrl + "/_layouts/15/SemanticSearch/Css/termsuggester_webpart.css");
                CssRegistration.Register(spContextUrl + "/_layouts/15/SemanticSearch/Css/jquery.qtip.min.css");
           
            }
        }

        /// <summary>
        /// Called from Page_Load and from the tool part's ApplyChanges after the settings change.
        /// </summary>
        public void updateParameters() {
            grasp_term_suggest_termstore.Value = TermStore;
            grasp_term_suggest_group.Value = Group;
            grasp_term_suggest_termset.Value = TermSet;
            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
            // Store Ids are compared as strings, so the saved value must match Guid.ToString's
            // default format.
            TermStore t_store = session.TermStores.FirstOrDefault(x => x.Id.ToString() == TermStore);
            Term t_term;
            if (t_store == null || Term == null || Term == "")
            {
                t_term = null;
            }
            else {
                // Only the first term with that label is used. If two terms share the label
                // "Finance", the hidden field gets the first one's Id, and with no match t_term
                // stays null.
                t_term = t_store.GetTerms(Term, false).FirstOrDefault();
            }
            // Guid.Empty in this hidden field stands for no resolved term.
            grasp_term_suggest_term.Value = t_term == null ? Guid.Empty.ToString() : t_term.Id.ToString();
            grasp_term_suggest_limit.Value = ResultLimit.ToString();
            grasp_term_suggest_url_template.Value = URL;
            // Boolean.ToString writes "True" or "False".
            grasp_term_suggest_showonlyusedterms.Value = ShowOnlyUsedTerms.ToString();
        }
    }
}

/*
 * A user control reads its settings through its host web part, with each accessor falling back to
 * a default when no host is set. On load it hides the input panel unless enabled and writes all
 * settings as JSON into a hidden field for client-side use. On PreRender it registers helper
 * scripts, jQuery and plugins, then its own scripts and stylesheets. It skips all of this if
 * another instance on the same page already registered them.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.Web.UI.HtmlControls;
using Grasp.ServiceLibrary.Tools;



namespace SemanticSearch.RelatedTerms
{
public class RelatedTermsUserControl : UserControl
{
    /// <summary>
    /// Receives the JSON settings in Page_Load; its value is rendered into the page as a hidden
    /// input.
    /// </summary>
    protected System.Web.UI.WebControls.HiddenField jsonData;
    protected System.Web.UI.WebControls.Panel ControlPanel;
    protected System.Web.UI.WebControls.Button SearchForTerm;
    protected System.Web.UI.WebControls.Panel RelatedTermsView;

    #region Accessor methods


    /// <summary>
    /// Set by RelatedTerms.CreateChildControls right after loading; stays null when the control is
    /// used without that web part.
    /// </summary>
    public RelatedTerms WebPartControl
    {
        get;
        set;
    }

    /// <summary>
    /// Without a host, builds the same default URL the web part would, from the site's
    /// server-relative URL.
    /// </summary>
    public string URL
    {
        get
        {
            if (WebPartControl != null)
                return WebPartControl.URL;
            else
                return SPContext.Current.Site.ServerRelativeUrl.TrimEnd('/') + RelatedTerms.DEFAULT_URL_TEMPLATE;
        }
    }
    public string Termstore
    {
        get
        {
            if(WebPartControl != null)
                return WebPartControl.TermStore;
            else
            {
                // Without a host, the first term store's name is used, matching the web part's
                // TermStore fallback.
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                return session.TermStores[0].Name;
            }
        }
    }
    public string Group
    {
        get
        {
            if (WebPartControl != null)
                return WebPartControl.Group;
            // The empty Guid string is the same "all" marker the tool part uses.
            return Guid.Empty.ToString();
        }
    }
    public string TermSet
    {
        get
        {
            if (WebPartControl != null)
                return WebPartControl.TermSet;
            return Guid.Empty.ToString();
        }
    }

    public string Term
    {
        get
        {
            if (WebPartControl != null)
                return WebPartControl.Term;
            return "";
        }
    }
    public int ResultLimit
    {
        get
        {
            if (WebPartControl != null)
                return WebPartControl.ResultLimit;
            return RelatedTerms.DEFAULT_RESULT_LIMIT;
        }
    }
    public bool ShowInputField
    {
        get
        {
            if (WebPartControl != null)
                return WebPartControl.ShowInputField;
            return false;
        }
    }
    #endregion

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!this.ShowInputField)
        {
            ControlPanel.Visible = false;
           
        }
            // Runs whether or not the panel is hidden; the anonymous type's member names become
            // the JSON keys, e.g.
            // {"Termstore":"…","Group":"…","TermSet":"…","Term":null,"URL":"…","ResultLimit":20,"ShowInputField":false}.
            this.jsonData.Value = JsonConvert.SerializeObject(new { this.Termstore, this.Group, this.TermSet, this.Term, this.URL, this.ResultLimit, this.ShowInputField });
    }
  

    protected void SearchForTerm_Click(object sender, EventArgs e)
    {
        

    }

    public RelatedTermsUserControl()
    {
        // Subscribed in the constructor so script registration happens late in the page cycle,
        // after all instances are loaded.
        this.PreRender += new EventHandler(this.WebPart_ClientScript_PreRender);
    }

    /// <summary>
    /// Handles jquery and custom javascript
    /// </summary>
    /// <param name="sender">Object</param>
    /// <param name="e">EventArgs</param>
    private void WebPart_ClientScript_PreRender(object sender, EventArgs e)
    {

        // the following javascript is already registered on page,
        // return.
        if (Page.ClientScript.IsClientScriptIncludeRegistered("relatedterms_webpart"))
            return;

        // The guard above checks the key registered last, so a second instance on the same page
        // skips every registration below, stylesheets included.
        SemsLanguage.addLanguageConstants(this.Page);

        // Includes are emitted in registration order, so the helper and jQuery come before the
        // plugins that depend on them.
        this.Page.ClientScript.RegisterClientScriptInclude("sems_helper", @"/_layouts/15/SemanticSearch/Scripts/helper.js");
        this.Page.ClientScript.RegisterClientScriptInclude("jquery211", @"/_layouts/15/SemanticSearch/Scripts/jquery-2.1.1.min.js");
        
        // The plugin and custom script includes are registered between setJQuery and unsetjQuery
        // with the same "jquery_relatedterms" key, so they must stay inside this pair.
        ScriptTools.noConflict(this.Page);
        ScriptTools.setJQuery(this.Page, "jquery_relatedterms");
        

        
        this.Page.ClientScript.RegisterClientScriptInclude("jquery211.url", @"/_layouts/15/SemanticSearch/Scripts/jquery.url-2.2.1.js");
        this.Page.ClientScript.RegisterClientScriptInclude("jquery211.json", @"/_layouts/15/SemanticSearch/Scripts/jquery.json-2.4.min.js");
        this.Page.ClientScript.RegisterClientScriptInclude("jquery211.qtip.min", @"/_layouts/15/SemanticSearch/Scripts/jquery.qtip.min.js");
        this.Page.ClientScript.RegisterClientScriptInclude("jquery-ui211.custom", @"/_layouts/15/SemanticSearch/Scripts/dynatree/jquery-ui.custom.js");

        
        

        // load custom script
        this.Page.ClientScript.RegisterClientScriptInclude("term_tooltip", @"/_layouts/15/SemanticSearch/Scripts/term_tooltip.js");
        // This key must stay the one checked by the guard at the top.
        this.Page.ClientScript.RegisterClientScriptInclude("relatedterms_webpart", @"/_layouts/15/SemanticSearch/Scripts/relatedterms_webpart.js");

        ScriptTools.unsetjQuery(this.Page, "jquery_relatedterms");

       

        // load custom style
        String siteURL = SPContext.Current.Site.Url;
        // Stylesheets use absolute URLs built from the site URL, while scripts use root-relative
        // "/_layouts" paths.
        Microsoft.SharePoint.WebControls.CssRegistration.Register(siteURL + "/_layouts/15/SemanticSearch/Scripts/dynatree/jquery-ui-autocomplete.css");
        Microsoft.SharePoint.WebControls.CssRegistration.Register(siteURL + "/_layouts/15/SemanticSearch/Css/relatedterms_webpart.css");

        Microsoft.SharePoint.WebControls.CssRegistration.Register(siteURL +  "/_layouts/15/SemanticSearch/Css/jquery.qtip.min.css");

    }

}
}

/*
 * Defines a SharePoint web part that stores shared settings for a term lookup: term store, group,
 * term set, term, result limit, result URL template and two display flags. It also defines a tool
 * part that edits these settings in the page's tool pane. The web part loads a user control from a
 * fixed control-template path and hands it a reference to itself, so the control reads the
 * settings when it renders. In edit mode, GetToolParts adds the custom tool part. Its Init handler
 * builds form field names from its UniqueID, RenderToolPart writes HTML inputs with those names,
 * and ApplyChanges reads the same names from the posted form back into the web part's properties.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;

namespace SemanticSearch.MatchingTerms
{
    [ToolboxItemAttribute(false)]
    public class MatchingTerms : WebPart
    {
        /// <summary>
        /// Virtual path of the user control loaded in CreateChildControls, so the .ascx must be
        /// deployed at exactly this path under the control templates folder.
        /// </summary>
        const string _ascxPath = @"~/_CONTROLTEMPLATES/15/SemanticSearch/MatchingTerms/MatchingTermsUserControl.ascx";

        /// <summary>
        /// Default result URL that the URL getter appends to the site's server-relative URL; this
        /// code never substitutes the {{$searchTerm}} placeholder and only passes it on inside the
        /// URL setting.
        /// </summary>
        public const string DEFAULT_URL_TEMPLATE = "/_layouts/OSSSearchResults.aspx?k={{$searchTerm}}";
        /// <summary>
        /// Used both as the constructor's initial limit and as the fallback when the posted limit
        /// does not parse as an integer.
        /// </summary>
        public const int DEFAULT_RESULT_LIMIT = 20;


        private string mURL;
        [Browsable(false),
        Category("Miscellaneous"),
        DefaultValue(""),
        WebPartStorage(Storage.Shared),
        FriendlyNameAttribute("URL"),
        Description("URL")]

        public string URL
        {
            get
            {
                // A null field means no URL was ever stored, so the default is built from the
                // current site: a site at "/sites/a/" is trimmed to "/sites/a" and gives
                // "/sites/a/_layouts/OSSSearchResults.aspx?k={{$searchTerm}}", while the root "/"
                // trims to an empty prefix. A stored "" is not null and is returned as is.
                return this.mURL == null ? SPContext.Current.Site.ServerRelativeUrl.TrimEnd('/') + DEFAULT_URL_TEMPLATE : this.mURL;
            }

            set
            {
                this.mURL = value;
            }
        }

        private string mTermstore;
        [Browsable(false),
        Category("Miscellaneous"),
        DefaultValue(""),
        WebPartStorage(Storage.Shared),
        FriendlyNameAttribute("Termstore"),
        Description("Termstore")]
        public string TermStore
        {
            get
            {
                // The getter fills the field lazily with the name of the current site's first term
                // store and keeps it, so later reads reuse that name. With no term stores the
                // field becomes "", which passes this check again and opens a new taxonomy session
                // on every read.
                if (this.mTermstore == null || this.mTermstore == "")
                {
                    Microsoft.SharePoint.Taxonomy.TaxonomySession ts = new Microsoft.SharePoint.Taxonomy.TaxonomySession(SPContext.Current.Site);
                    this.mTermstore = ts.TermStores.Count == 0 ? "" : ts.TermStores[0].Name;
                }
                return this.mTermstore;
            }

            set
            {
                this.mTermstore = value;
            }
        }

        /// <summary>
        /// Holds a group Id as a string; the Guid.Empty string set by the constructor stands for no
        /// group, which the tool part shows as the show-all choice.
        /// </summary>
        private string mGroup;
        [Browsable(false),
        Category("Miscellaneous"),
        DefaultValue(""),
        WebPartStorage(Storage.Shared),
        FriendlyNameAttribute("GroupName"),
        Description("Group name")]
        public string Group
        {
            get
            {
                return mGroup;
            }

            set
            {
                this.mGroup = value;
            }
        }

        /// <summary>
        /// Holds a term set Id as a string, with the Guid.Empty string meaning no term set, handled
        /// like the group field.
        /// </summary>
        private string mTermset;
        [Browsable(false),
        Category("Miscellaneous"),
        DefaultValue(""),
        WebPartStorage(Storage.Shared),
        FriendlyNameAttribute("Termset"),
        Description("Termset")]
        public string TermSet
        {
            get
            {
                return mTermset;
            }

            set
            {
                this.mTermset = value;
            }
        }

        private string mTerm;
        [Browsable(false),
        Category("Miscellaneous"),
        DefaultValue(""),
        WebPartStorage(Storage.Shared),
        FriendlyNameAttribute("Term"),
        Description("Term")]
        public string Term
        {
            get
            {
                return mTerm;
            }

            set
            {
                this.mTerm = value;
            }
        }

        /// <summary>
        /// Set from the form only through Int32.TryParse; no range check is made, so zero or
        /// negative numbers are stored as entered.
        /// </summary>
        private int mLimit;
        [Browsable(false),
        Category("Miscellaneous"),
        DefaultValue(""),
        WebPartStorage(Storage.Shared),
        FriendlyNameAttribute("ResultLimit"),
        Description("ResultLimit")]
        public int ResultLimit
        {
            get
            {
                return mLimit;
            }

            set
            {
                this.mLimit = value;
            }
        }

        private bool mShowOnlyUsedTerms;
        [Browsable(false),
        Category("Miscellaneous"),
        DefaultValue(""),
        WebPartStorage(Storage.Shared),
        FriendlyNameAttribute("ShowOnlyUsedTerms"),
        Description("ShowOnlyUsedTerms")]
        public bool ShowOnlyUsedTerms
        {
            get
            {
                return mShowOnlyUsedTerms;
            }

            set
            {
                this.mShowOnlyUsedTerms = value;
            }
        }

        /// <summary>
        /// Read by the user control to decide whether its input panel stays visible; off for a new
        /// web part.
        /// </summary>
        private bool mShowInputField;
        [Browsable(false),
        Category("Miscellaneous"),
        DefaultValue(""),
        WebPartStorage(Storage.Shared),
        FriendlyNameAttribute("ShowInputField"),
        Description("ShowInputField")]
        public Boolean ShowInputField
        {
            get
            {
                return mShowInputField;
            }

            set
            {
                this.mShowInputField = value;
            }
        }

        
        /// <summary>
        /// Group and term set start as the Guid.Empty string so the tool part treats them as show
        /// all, the limit starts at 20 and only used terms are shown. TermStore and URL stay null
        /// so their getters compute defaults from the current site.
        /// </summary>
        public MatchingTerms()
        {
            mGroup = Guid.Empty.ToString();
            mTermset = Guid.Empty.ToString();
            mLimit = DEFAULT_RESULT_LIMIT;
            mShowOnlyUsedTerms = true;
            mShowInputField = false;
        }
        
        
        /// <summary>
        /// Loads the user control and, when the cast succeeds, gives it this web part so its
        /// property getters forward to these settings; without that link the control uses its own
        /// defaults.
        /// </summary>
        protected override void CreateChildControls()
        {
            MatchingTermsUserControl control = this.Page.LoadControl(_ascxPath) as MatchingTermsUserControl;

            if (control != null)
                control.WebPartControl = this;

            this.Controls.Add(control);
        }

        /// <summary>
        /// Returns the tool parts in display order: the custom property tool part, then the
        /// standard web part tool part, then MatchingTermsToolPart with this part's own editors.
        /// </summary>
        public override ToolPart[] GetToolParts()
        {
            ToolPart[] toolparts = new ToolPart[3];
            WebPartToolPart wptp = new WebPartToolPart();
            CustomPropertyToolPart cptp = new CustomPropertyToolPart();

            toolparts[0] = cptp;
            toolparts[1] = wptp;
            toolparts[2] = new MatchingTermsToolPart();

            return toolparts;
        }
    }

    /// <summary>
    /// Keeps no setting values of its own, only the form field names shared by rendering and
    /// applying.
    /// </summary>
    public class MatchingTermsToolPart : ToolPart
    {
        /// <summary>
        /// Form field names filled in Init; RenderToolPart and ApplyChanges must use the same name
        /// for each setting, otherwise the posted value is read as null.
        /// </summary>
        String mURL;
        String mTermstore;
        String mGroup;
        String mTermset;
        String mTerm;
        String mResultLimit;
        String mShowOnlyUsedTerms;
        String mShowInputField;


        /// <summary>
        /// Prefixing UniqueID keeps the names distinct from other controls on the page; all names
        /// stay null until this handler has run.
        /// </summary>
        private void MatchingTermsToolPart_Init(object sender, EventArgs e)
        {
            mURL = this.UniqueID + "URL";
            mTermstore = this.UniqueID + "Termstore";
            mGroup = this.UniqueID + "group";
            mTermset = this.UniqueID + "termset";
            mTerm = this.UniqueID + "term";
            mResultLimit = this.UniqueID + "ResultLimit";
            mShowOnlyUsedTerms = this.UniqueID + "ShowOnlyUsedTerms";
            mShowInputField = this.UniqueID + "ShowInputField";
        }

        public MatchingTermsToolPart()
        {
            Title = "MatchingTerms Webpart settings";
            this.Init += new EventHandler(MatchingTermsToolPart_Init);
        }

        /// <summary>
        /// Copies every posted field into the selected web part. A missing field yields null, which
        /// makes the URL getter rebuild the site-based default and the TermStore getter refill from
        /// the first store. The store select posts a store name, which is saved as is.
        /// </summary>
        public override void ApplyChanges()
        {
            MatchingTerms wpmt = (MatchingTerms)this.ParentToolPane.SelectedWebPart;
            wpmt.URL = this.Page.Request.Form[mURL];
            wpmt.TermStore = this.Page.Request.Form[mTermstore];
            wpmt.Group = this.Page.Request.Form[mGroup];
            wpmt.TermSet = this.Page.Request.Form[mTermset];
            wpmt.Term = this.Page.Request.Form[mTerm];

            Int32 limit;
            // TryParse fails on null, empty or non-numeric text such as "abc" or "20.5", and the
            // limit then falls back to 20.
            bool result = Int32.TryParse(this.Page.Request.Form[mResultLimit], out limit);
            wpmt.ResultLimit = result ? limit : MatchingTerms.DEFAULT_RESULT_LIMIT;
            // A checked checkbox without a value attribute posts "on"; an unchecked one is left
            // out of the form, giving null and so false.
            wpmt.ShowOnlyUsedTerms = (this.Page.Request.Form[mShowOnlyUsedTerms] != null && this.Page.Request.Form[mShowOnlyUsedTerms].ToLower().Equals("on"));
            wpmt.ShowInputField = (this.Page.Request.Form[mShowInputField] != null && this.Page.Request.Form[mShowInputField].ToLower().Equals("on"));
        }

        public override void SyncChanges()
        {
        }

        public override void CancelChanges()
        {
        }

        /// <summary>
        /// Writes the editors as raw HTML. For term store, group, term set and term, a posted value
        /// wins over the stored one. The group and term set selects post the page back on change,
        /// and the re-rendered pane must show that pending choice. Labels come from the named
        /// resource file in the current web's language.
        /// </summary>
        protected override void RenderToolPart(HtmlTextWriter output)
        {
            MatchingTerms part = (MatchingTerms)this.ParentToolPane.SelectedWebPart;
            string termStore = SPUtility.GetLocalizedString("$Resources:sems_webpart_termstore", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string group = SPUtility.GetLocalizedString("$Resources:sems_webpart_group", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string termSet = SPUtility.GetLocalizedString("$Resources:sems_webpart_termset", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string term = SPUtility.GetLocalizedString("$Resources:sems_webpart_term", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string urlTemplate = SPUtility.GetLocalizedString("$Resources:sems_webpart_urltemplate", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string resultlimit = SPUtility.GetLocalizedString("$Resources:sems_webpart_resultlimit", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string helplink = SPUtility.GetLocalizedString("$Resources:sems_webpart_helplink", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string showall = SPUtility.GetLocalizedString("$Resources:sems_webpart_all_setting", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string showonlyusedterms = SPUtility.GetLocalizedString("$Resources:sems_webpart_show_only_used_terms", "SemanticSearchJSResources", SPContext.Current.Web.Language);

            // get termstore
            string termstoreValue = part.TermStore;
            if (this.Page.Request.Form[mTermstore] != null)
            {
                termstoreValue = this.Page.Request.Form[mTermstore];
            }
            Microsoft.SharePoint.Taxonomy.TaxonomySession ts = new Microsoft.SharePoint.Taxonomy.TaxonomySession(SPContext.Current.Site);

            output.Write("<div style=\"margin-top: 10px;\">");
            output.Write(termStore + "<br /><select name=\"" + mTermstore + "\" id='grasp_matchingterms_termstore' style=\"width: 100%\">");
            // With no term store, the select is closed empty and nothing else is written. On apply
            // every other field is then absent: URL and TermStore fall back to their defaults, the
            // limit to 20 and both flags to false.
            if (ts.TermStores.Count == 0)
            {
                output.Write("</select>No termstore available!</div>");
            }
            else
            {
                // A missing or Guid.Empty store value selects the first store by its Id.
                if (termstoreValue == null || termstoreValue.Equals(Guid.Empty.ToString()))
                {
                    termstoreValue = ts.TermStores[0].Id.ToString();
                }
                // get group
                string groupValue = part.Group;
                if (this.Page.Request.Form[mGroup] != null)
                {
                    groupValue = this.Page.Request.Form[mGroup];
                }
                // get term set
                string termsetValue = part.TermSet;
                if (this.Page.Request.Form[mTermset] != null)
                {
                    termsetValue = this.Page.Request.Form[mTermset];
                }
                // get term
                string termValue = part.Term;
                if (this.Page.Request.Form[mTerm] != null)
                {
                    termValue = this.Page.Request.Form[mTerm];
                }

                foreach (Microsoft.SharePoint.Taxonomy.TermStore x in ts.TermStores)
                {
                    // The stored value may be an Id, from the default above, or a name, because
                    // the options post names back, so both are compared.
                    string selected = termstoreValue.Equals(x.Id.ToString()) || termstoreValue.Equals(x.Name) ? "selected=\"true\"" : "";
                    output.Write("<option name=\"" + SPEncode.HtmlEncode(x.Name) + "\" value=\"" + SPEncode.HtmlEncode(x.Name) + "\" " + selected + ">" + SPEncode.HtmlEncode(x.Name) + "</option>");
                }
                output.Write("</select>");
                output.Write("</div>");

                // The chosen store drives the group list; if neither Id nor name matches, for
                // example after a store was renamed, the first store is used.
                Microsoft.SharePoint.Taxonomy.TermStore termStoreContext = ts.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termstoreValue) || x.Name.Equals(termstoreValue));
                if (termStoreContext == null)
                {
                    termStoreContext = ts.TermStores[0];
                }

                output.Write("<div style=\"margin-top: 10px;\">");
                output.Write(group + "<br /><select name=\"" + mGroup + "\" id='grasp_matchingterms_webpart_group' onchange='javascript: __doPostBack();' style=\"width: 100%\">");
                // An empty group becomes the localized show-all text, which never equals a group
                // Id. No group option is then marked selected, so the browser shows the first
                // option, the show-all entry that posts Guid.Empty.
                if (groupValue == null || groupValue.Equals(Guid.Empty.ToString()))
                {
                    groupValue = showall;
                }

                output.Write("<option name=\"" + showall + "\" value=\"" + Guid.Empty + "\">" + showall + "</option>");
                foreach (Microsoft.SharePoint.Taxonomy.Group grp in termStoreContext.Groups)
                {
                    string selected = groupValue.Equals(grp.Id.ToString()) ? "selected=\"true\"" : "";
                    output.Write("<option name=\"" + SPEncode.HtmlEncode(grp.Name) + "\" value=\"" + SPEncode.HtmlEncode(grp.Id.ToString()) + "\" " + selected + ">" + SPEncode.HtmlEncode(grp.Name) + "</option>");
                }
                output.Write("</select>");
                output.Write("</div>");

                // Null when show all is chosen or the posted group is not in the current store,
                // for example after switching stores; the term set list then holds only the
                // show-all option.
                Microsoft.SharePoint.Taxonomy.Group groupContext = termStoreContext.Groups.FirstOrDefault(x => x.Id.ToString().Equals(groupValue));

                output.Write("<div style=\"margin-top: 10px;\">");
                output.Write(termSet + "<br /><select name=\"" + mTermset + "\" id='grasp_matchingterms_webpart_termset' onchange='javascript: __doPostBack();' style=\"width: 100%\">");
                if (termsetValue == null || termsetValue.Equals(Guid.Empty.ToString()))
                {
                    termsetValue = showall;
                }
                output.Write("<option name=\"" + showall + "\" value=\"" + Guid.Empty + "\">" + showall + "</option>");

                if (groupContext != null)
                {
                    foreach (Microsoft.SharePoint.Taxonomy.TermSet tmst in groupContext.TermSets)
                    {

                        string selected = termsetValue.Equals(tmst.Id.ToString()) ? "selected=\"true\"" : "";
                        output.Write("<option name=\"" + SPEncode.HtmlEncode(tmst.Name) + "\" value=\"" + SPEncode.HtmlEncode(tmst.Id.ToString()) + "\" " + selected + ">" + SPEncode.HtmlEncode(tmst.Name) + "</option>");
                    }
                }
                output.Write("</select>");
                output.Write("</div>");

                // The term box is disabled while no group is chosen, and a disabled input is not
                // posted, so applying then stores a null term.
                string disabled = groupValue == showall ? "disabled=\"true\"" : "";
                output.Write("<div style=\"margin-top: 10px;\">");
                output.Write(String.Format("{0}<br /><input type='text' name=\"{1}\" id='grasp_matchingterms_webpart_term' value=\"{2}\" style=\"width: 100%\" {3}/>", term, mTerm, SPEncode.HtmlEncode(termValue),disabled));
                output.Write("</div>");

                // The limit, checkboxes and URL are filled from saved values, not from the posted
                // form, so a pending edit in them is replaced by the saved value after a group or
                // term set postback.
                output.Write("<div style=\"margin-top: 10px;\">");
                output.Write(resultlimit);
                output.Write("<input type='text' name=\"" + mResultLimit + "\" id='grasp_mt_resultlimit' value=\"" + SPEncode.HtmlEncode(part.ResultLimit.ToString()) + "\" style=\"width: 100%\"/>");
                output.Write("</div>");

                output.Write("<div style=\"margin-top: 10px;\">");
                string showonlyusedtermsChecked = part.ShowOnlyUsedTerms ? "checked=\"true\"" : "";
                output.Write(String.Format("<input type='checkbox' name=\"" + mShowOnlyUsedTerms + "\" id='grasp_mt_showonlyusedterms' {0} />", showonlyusedtermsChecked));
                output.Write(showonlyusedterms);
                output.Write("</div>");

                output.Write("<div style=\"margin-top: 10px;margin-bottom: 10px;\">");
                output.Write(urlTemplate);
                output.Write(" (<a id=\"grasp_mt_urltemplate_help\" target=\"_blank\" href=\"http://downloads.example/free/documentation/SemanticSearchWebparts.html\">" + helplink + "</a>)");
                // An unset URL is shown as the getter's site-based default and is therefore saved
                // as that default on the next apply.
                output.Write("<input type='text' name=\"" + mURL + "\" id='grasp_mt_urltemplate' value=\"" + SPEncode.HtmlEncode(part.URL) + "\" style=\"width: 100%\"/>");
                output.Write("</div>");

                output.Write("<div style=\"margin-top: 10px;\">");
                string showinputfield = part.ShowInputField ? "checked=\"true\"" : "";
                output.Write(String.Format("<input type='checkbox' name=\"" + mShowInputField + "\" id='grasp_mt_showinputfield' {0} />", showinputfield));
                // This label is a fixed English string, unlike the localized labels above.
                output.Write("Show input field");
                output.Write("</div>");
            }
        }
    }
}

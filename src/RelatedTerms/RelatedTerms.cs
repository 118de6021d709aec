/*
 * Holds one web part's shared settings (URL template, term store, group, term set, term, result
 * limit, input-field flag) and hands them to a user control it loads in CreateChildControls. A
 * custom tool part edits those settings. Its Init handler builds form field names from its
 * UniqueID. RenderToolPart writes cascading selects for term store, group and term set plus text
 * inputs under those names, preferring already-posted form values so that an onchange postback
 * redraws the dependent lists. ApplyChanges then reads the same names from Request.Form and writes
 * them back onto the selected web part.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.WebPartPages;

namespace SemanticSearch.RelatedTerms
{
    // Visual Studio might automatically update this path when you change the Visual Web Part project item.
    [ToolboxItemAttribute(false)]
    public class RelatedTerms : WebPart
    {
        /// <summary>
        /// Loaded with Page.LoadControl in CreateChildControls and cast with "as" to
        /// RelatedTermsUserControl, so the ascx must inherit that type to receive WebPartControl.
        /// </summary>
        const string _ascxPath = @"~/_CONTROLTEMPLATES/15/SemanticSearch/RelatedTerms/RelatedTermsUserControl.ascx";
        /// <summary>
        /// Verbatim string, so the doubled braces stay literal; the URL getter appends it to the
        /// site's server-relative URL, and nothing in this class replaces the placeholder.
        /// </summary>
        public const string DEFAULT_URL_TEMPLATE = @"/_layouts/OSSSearchResults.aspx?k={{$termLabel}}";
        /// <summary>
        /// Used as the constructor's starting limit and as ApplyChanges' fallback when the posted
        /// limit does not parse as an int.
        /// </summary>
        public const int DEFAULT_RESULT_LIMIT = 20;

        /// <summary>
        /// Backing fields for the shared, persisted properties below; the constructor seeds group,
        /// term set, limit and the flag.
        /// </summary>
        private string mURL;
        private string mTermstore;
        private string mGroup;
        private string mTermset;
        private string mTerm;
        private int mLimit;
        private bool mShowInputField;

        #region Accessor methods

        [WebPartStorage(Storage.Shared), DefaultValue(""), Browsable(false),
        FriendlyName("URL"), Category("Miscellaneous"),
        Description("URL")]
        public string URL
        {
            get
            {
                // Only null triggers the default, so an explicitly stored empty string is returned
                // unchanged; e.g. a site at "/sites/a/" yields
                // "/sites/a/_layouts/OSSSearchResults.aspx?k={{$termLabel}}".
                return mURL == null ? SPContext.Current.Site.ServerRelativeUrl.TrimEnd('/') + DEFAULT_URL_TEMPLATE : mURL;
            }
            set
            {
                mURL = value;
            }
        }
        [Category("Miscellaneous"), WebPartStorage(Storage.Shared), DefaultValue(""), Browsable(false),
        Description("Termstore"),
        FriendlyName("Termstore")]
        public string TermStore
        {
            get
            {
                // Null or empty falls back to the first term store's name and caches it in the
                // field; with no term stores "" is cached, so each later get opens a new
                // TaxonomySession again.
                if (this.mTermstore == null || this.mTermstore == "")
                {
                    TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                    this.mTermstore = session.TermStores.Count == 0 ? "" : session.TermStores[0].Name;
                }
                    return this.mTermstore;
            }
            set
            {
                this.mTermstore = value;
            }
        }
        
        [Browsable(false), DefaultValue(""), Category("Miscellaneous"), WebPartStorage(Storage.Shared),
        Description("Group name"),
        FriendlyName("GroupName")]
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
        
        [WebPartStorage(Storage.Shared), DefaultValue(""), Browsable(false),
        Description("Termset"),
        FriendlyName("Termset"), Category("Miscellaneous")]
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
        [WebPartStorage(Storage.Shared), DefaultValue(""), Browsable(false),
        Description("Term"),
        FriendlyName("Term"), Category("Miscellaneous")]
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
        [Category("Miscellaneous"), WebPartStorage(Storage.Shared), DefaultValue(""), Browsable(false),
        Description("ResultLimit"),
        FriendlyName("ResultLimit")]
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
        [Category("Miscellaneous"), WebPartStorage(Storage.Shared), DefaultValue(""), Browsable(false),
        Description("ShowInputField"),
        FriendlyName("ShowInputField")]
        public bool ShowInputField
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
        #endregion
        /// <summary>
        /// Group and term set start as the empty Guid string, which RenderToolPart treats as the
        /// "all" choice; Term starts null.
        /// </summary>
        public RelatedTerms()
        {
            mGroup = Guid.Empty.ToString();
            mTermset = Guid.Empty.ToString();
            mLimit = DEFAULT_RESULT_LIMIT;
            mShowInputField = false;
        }
        protected override void CreateChildControls()
        {
            // WebPartControl is set before the control joins the tree, so its Page_Load and
            // PreRender see this web part's settings instead of their fallbacks.
            RelatedTermsUserControl control = Page.LoadControl(_ascxPath) as RelatedTermsUserControl;
            if (control != null)
                control.WebPartControl = this;
            Controls.Add(control);
        }
        #region Toolpart

        /// <summary>
        /// Gets a collection of System.Web.UI.WebControls.WebParts.EditorPart objects to use when editing
        /// an instance of the Web Part in the SharePoint page editor.
        /// </summary>
        /// <returns>An array of System.Web.UI.WebControls.WebParts.ToolPart objects that represents
        /// the custom properties for the Web Part.</returns>
        public override ToolPart[] GetToolParts()
        {
            // Array order is the display order in the tool pane; the properties are marked
            // Browsable(false), so they are edited through RelatedTermsToolPart in the last slot
            // rather than the generic custom-property part.
            ToolPart[] toolparts = new ToolPart[3];
            WebPartToolPart wptp = new WebPartToolPart();
            CustomPropertyToolPart custom = new CustomPropertyToolPart();
            toolparts[0] = custom;
            toolparts[1] = wptp;
            toolparts[2] = new RelatedTermsToolPart();
            return toolparts;
        }


        #endregion
    }
    /// <summary>
    /// Tool part for changing the terms property.
    /// </summary>
    public class RelatedTermsToolPart : ToolPart
    {
        /// <summary>
        /// Form field names, not values; they stay null until the Init handler runs.
        /// </summary>
        private String mURL;
        private String mTermstore;
        private String mGroup;
        private String mTermset;
        private String mTerm;
        private String mResultLimit;
        private String mShowInputField;

        private void RelatedTermsToolPart_Init(object sender, EventArgs e)
        {
            // Prefixing UniqueID keeps names distinct between tool part instances, and
            // RenderToolPart's input names and ApplyChanges' Request.Form keys both come from
            // these fields, so they must match.
            mURL = this.UniqueID + "URL";
            mTermstore = this.UniqueID + "Termstore";
            mGroup = this.UniqueID + "group";
            mTermset = this.UniqueID + "termset";
            mTerm = this.UniqueID + "term";
            mResultLimit = this.UniqueID + "ResultLimit";
            mShowInputField = this.UniqueID + "ShowInputField";
        }

        public RelatedTermsToolPart()
        {
            Title = "RelatedTerms Webpart settings";
            // Names are computed on Init rather than here because UniqueID depends on the
            // control's position in the page tree.
            this.Init += new EventHandler(RelatedTermsToolPart_Init);

        }
        /// <summary>
        /// Gets values from the user interface and applies them to the specified custom WebPart.
        /// </summary>
        public override void ApplyChanges()
        {
            // The explicit cast throws InvalidCastException if the selected web part is not a
            // RelatedTerms.
            RelatedTerms selectedWebpart = (RelatedTerms)this.ParentToolPane.SelectedWebPart;
            // A missing field yields null, which makes the URL getter return the default template.
            selectedWebpart.URL = this.Page.Request.Form[mURL];
            // The term store select posts the store's name, not its Id; null or empty here makes
            // the TermStore getter pick the first store.
            selectedWebpart.TermStore = this.Page.Request.Form[mTermstore];
            // Posts a group Id, or the empty Guid string when "all" is chosen.
            selectedWebpart.Group = this.Page.Request.Form[mGroup];
            selectedWebpart.TermSet = this.Page.Request.Form[mTermset];
            selectedWebpart.Term = this.Page.Request.Form[mTerm];
            int value;
            // Any int is kept, including 0 or negatives; only missing or unparsable text such as
            // "abc" falls back to 20.
            bool success = int.TryParse(this.Page.Request.Form[mResultLimit], out value);

            selectedWebpart.ResultLimit = success ? value : RelatedTerms.DEFAULT_RESULT_LIMIT;
            // Browsers do not post an unchecked checkbox, so null means false; a checked box
            // without a value attribute posts "on", compared here case-insensitively.
            selectedWebpart.ShowInputField = this.Page.Request.Form[mShowInputField] != null && this.Page.Request.Form[mShowInputField].ToLower().Equals("on");

        }
        /// <summary>
        /// Synchronizes user interface values with property values on the custom WebPart instance.
        /// </summary>
        public override void SyncChanges()
        {
        }

        /// <summary>
        /// Gets a value that indicates whether cancellation changes is requred.
        /// </summary>
        public override void CancelChanges()
        {
        }
        /// <summary>
        /// Renders UI for changing properties.
        /// </summary>
        /// <param name="output">The System.Web.UI.HtmlTextWriter object that receives the server control content.</param>
        protected override void RenderToolPart(System.Web.UI.HtmlTextWriter output)
        {
            // Each value prefers the posted form field over the stored property, so a postback
            // triggered by a select's onchange renders the user's pending choices before
            // ApplyChanges saves them.
            RelatedTerms webPart = (RelatedTerms)this.ParentToolPane.SelectedWebPart;
            // All labels come from the SemanticSearchJSResources resource file in the current
            // web's language.
            string termstoreLabel = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:sems_webpart_termstore", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string groupLabel = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:sems_webpart_group", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string termsetLabel = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:sems_webpart_termset", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string termLabel = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:sems_webpart_term", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string urltemplateLabel = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:sems_webpart_urltemplate", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string resultlimitLabel = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:sems_webpart_resultlimit", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string helplink = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:sems_webpart_helplink", "SemanticSearchJSResources", SPContext.Current.Web.Language);

            // Serves both as the display text and as the in-memory marker for "all" in groupValue
            // and termsetValue.
            string all = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:sems_webpart_all_setting", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            

            // the XHTML that is displayed in the Web Part tool pane.
            // id must be diffrent from group selector in portlet
            string termstoreValue = webPart.TermStore;
            // Form value wins when present; on the first render it is null and the stored property
            // is used.
            if (this.Page.Request.Form[mTermstore] != null)
                termstoreValue = this.Page.Request.Form[mTermstore];

            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
            output.Write("<div style=\"margin-top: 10px;\">");
            output.Write(termstoreLabel + "<br /><select name=\"" + mTermstore + "\" id='grasp_RelatedTerms_termstore' style=\"width: 100%\">");
            // With no term stores only the select and the div are closed, and no other field is
            // written.
            if(session.TermStores.Count == 0)
                output.Write("</select>No termstore available!</div>");
            else
            {
                // The empty Guid or null falls back to the first store's Id, which the matching
                // below accepts alongside names.
                if (termstoreValue == null || termstoreValue.Equals(Guid.Empty.ToString()))
                    termstoreValue = session.TermStores[0].Id.ToString();
            
                string groupValue = webPart.Group;
                if (this.Page.Request.Form[mGroup] != null)
                    groupValue = this.Page.Request.Form[mGroup];


                string termsetValue = webPart.TermSet;
                if (this.Page.Request.Form[mTermset] != null)
                    termsetValue = this.Page.Request.Form[mTermset];

                string termValue = webPart.Term;
                if (this.Page.Request.Form[mTerm] != null)
                    termValue = this.Page.Request.Form[mTerm];


                string selected;
                foreach (TermStore x in session.TermStores)
                {
                    // Matches by Id or name, since option values post names while the fallback
                    // above supplies an Id.
                    selected = termstoreValue.Equals(x.Id.ToString()) || termstoreValue.Equals(x.Name) ? "selected=\"true\"" : "";
                    output.Write("<option name=\"" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(x.Name) + "\" value=\"" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(x.Name) + "\" " + selected + ">" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(x.Name) + "</option>");
                }
                output.Write("</select>");

                output.Write("</div>");

                // ---- set selected termstore
                TermStore selectedTermstore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termstoreValue) || x.Name.Equals(termstoreValue));
                // Falls back to the first store when the value matches neither an Id nor a name,
                // e.g. after a store was renamed.
                if (selectedTermstore == null)
                    selectedTermstore = session.TermStores[0];

                // --- write header groupselector

                output.Write("<div style=\"margin-top: 10px;\">");
                // onchange posts the page back so the term set list is rebuilt for the newly
                // chosen group.
                output.Write(groupLabel + "<br /><select name=\"" + mGroup + "\" id='grasp_RelatedTerms_webpart_group' onchange='javascript: __doPostBack();' style=\"width: 100%\">");

                // Replaces the empty-Guid value with the "all" text, which matches no group Id in
                // the loop, so no group option is marked selected.
                if (groupValue == null || groupValue.Equals(Guid.Empty.ToString()))
                    groupValue = all;

                // The "all" option's value is the empty Guid, so choosing it posts back the same
                // marker; it carries no selected attribute, and the browser shows it as the first
                // option when nothing else is selected.
                output.Write("<option name=\"" + all + "\" value=\"" + (Guid.Empty.ToString()) + "\">" + all + "</option>");
                foreach (Group group in selectedTermstore.Groups)
                {
                    // Groups are compared only by Id, unlike term stores.
                    selected = groupValue.Equals(group.Id.ToString()) ? "selected=\"true\"" : "";
                    output.Write("<option name=\"" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(group.Name) + "\" value=\"" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(group.Id.ToString()) + "\" " + selected + ">" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(group.Name) + "</option>");
                }
                output.Write("</select>");
                output.Write("</div>");


                // write header termset selector
                Group selectedGroup = selectedTermstore.Groups.FirstOrDefault(x => x.Id.ToString().Equals(groupValue));
                output.Write("<div style=\"margin-top: 10px;\">");
                output.Write(termsetLabel + "<br /><select name=\"" + mTermset + "\" id='grasp_RelatedTerms_webpart_termset' onchange='javascript: __doPostBack();' style=\"width: 100%\">");
                if (termsetValue == null || termsetValue.Equals(Guid.Empty.ToString()))
                    termsetValue = all;
                output.Write("<option name=\"" + all + "\" value=\"" + Guid.Empty.ToString() + "\">" + all + "</option>");
                // selectedGroup is null when "all" is chosen or the group Id is not in the
                // selected store, leaving only the "all" term set option.
                if (selectedGroup != null)
                {
                    foreach (TermSet set in selectedGroup.TermSets)
                    {
                        selected = termsetValue.Equals(set.Id.ToString()) ? "selected=\"true\"" : "";
                        output.Write("<option name=\"" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(set.Name) + "\" value=\"" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(set.Id.ToString()) + "\" " + selected + ">" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(set.Name) + "</option>");

                    }
                }
                output.Write("</select>");
                output.Write("</div>");


                // Reference equality with the same "all" string set above; the term box is
                // disabled then, and a disabled input is not posted, so ApplyChanges stores a null
                // Term.
                string disabled = groupValue == all ? "disabled=\"true\"" : "";

                // write header term
                output.Write("<div style=\"margin-top: 10px;\">");
                // The term is HTML-encoded because it is echoed into an attribute from user input
                // or stored data.
                output.Write(string.Format("{0}<br /><input type='text' name=\"{1}\" id='grasp_RelatedTerms_webpart_term' value=\"{2}\" style=\"width: 100%\" {3}/>",
                                termLabel,
                                mTerm, Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(termValue), disabled));

                output.Write("</div>");

                output.Write("<div style=\"margin-top: 10px;\">");
                output.Write(resultlimitLabel);
                // Shows the stored limit, not the posted text, so this field does not read the
                // form the way the selects do.
                output.Write("<input type='text' name=\"" + mResultLimit + "\" id='grasp_mt_resultlimit' value=\"" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(webPart.ResultLimit.ToString()) + "\" style=\"width: 100%\"/>");
                output.Write("</div>");

                // write URL header
                output.Write("<div style=\"margin-top: 10px;margin-bottom: 10px;\">");
                output.Write(urltemplateLabel);
                output.Write(" (<a id=\"grasp_mt_urltemplate_help\" target=\"_blank\" href=\"http://downloads.example/free/documentation/SemanticSearchWebparts.html\">" + helplink + "</a>)");
                // webPart.URL never returns null here, because its getter substitutes the default
                // template.
                output.Write("<input type='text' name=\"" + mURL + "\" id='grasp_mt_urltemplate' value=\"" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(webPart.URL) + "\" style=\"width: 100%\"/>");
                output.Write("</div>");


                output.Write("<div style=\"margin-top: 10px;\">");
            
                // The checkbox state also comes from the stored property, not from the posted
                // form.
                string checkinputfield = webPart.ShowInputField ? "checked=\"true\"" : "";
                output.Write(string.Format("<input type='checkbox' name=\"" + mShowInputField + "\" id='grasp_mt_showinputfield' {0} />", checkinputfield));
                output.Write("Show input field");
                output.Write("</div>");
            }
        }
    }

}

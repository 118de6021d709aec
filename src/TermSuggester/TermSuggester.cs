/*
 * A web part that hosts a user control loaded from a fixed .ascx path and keeps its settings as
 * per-user web part properties. CreateChildControls loads the control and gives it a reference
 * back to this web part, through which the control can reach these properties. GetToolParts
 * supplies the edit pane with the custom property pane, the standard pane and
 * TermSuggesterToolPart. The constructor seeds the identifier settings with the empty Guid string,
 * a result limit of 20 and the used-terms flag set to true.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Xml.Serialization;

namespace SemanticSearch.TermSuggester
{
    [ToolboxItemAttribute(false)]
    public class TermSuggester : WebPart
    {
        private const string _ascxPath = @"~/_CONTROLTEMPLATES/15/SemanticSearch/TermSuggester/TermSuggesterUserControl.ascx";
        /// <summary>
        /// The URLTemplate getter appends this default to the site's server-relative URL when no
        /// template has been set.
        /// </summary>
        public const string DEFAULT_URL_TEMPLATE = "/_layouts/OSSSearchResults.aspx?k={{$searchTerm}}";
        public const int DEFAULT_RESULT_LIMIT = 20;

        private string mTermstore;
        private string mGroup;
        private string mTermset;
        private string mTerm;
        private string mURLTemplate;
        private int mResultLimit;
        private bool mShowOnlyUsedTerms;

        private TermSuggesterUserControl _control;
        /// <summary>
        /// This returns null until CreateChildControls has run, or if the loaded control was not a
        /// TermSuggesterUserControl.
        /// </summary>
        public TermSuggesterUserControl TermViewControl
        {
            get
            {
                return _control;
            }
        }

        protected override void CreateChildControls()
        {

            // The `as` cast yields null if the .ascx does not produce a TermSuggesterUserControl,
            // and then no back-reference is set.
            _control = Page.LoadControl(_ascxPath) as TermSuggesterUserControl;
            if (_control != null)
            {
                _control.WebPartControl = this;
            }
            Controls.Add(_control);
        }

        /// <summary>
        /// Storage.Personal lets each user keep their own value. Browsable(false) hides the
        /// property from the generic property pane.
        /// </summary>
        [WebPartStorage(Storage.Personal), Browsable(false), Category("Miscellaneous"), FriendlyName("Termstore"), Description("Termstore"), DefaultValue("")]
        public string TermStore
        {
            set
            {
                this.mTermstore = value;
            }
            get
            {
                return this.mTermstore;
            }
        }
        [WebPartStorage(Storage.Personal), Browsable(false), Category("Miscellaneous"), FriendlyName("GroupName"), Description("Group name"), DefaultValue("")]
        public string Group
        {
            set
            {
                this.mGroup = value;
            }
            get
            {
                return this.mGroup;
            }
        }
        [WebPartStorage(Storage.Personal), Browsable(false), Category("Miscellaneous"), FriendlyName("Termset"), Description("Termset"), DefaultValue("")]
        public string TermSet
        {
            set
            {
                this.mTermset = value;
            }
            get
            {
                return this.mTermset;
            }
        }
        [WebPartStorage(Storage.Personal), Browsable(false), Category("Miscellaneous"), FriendlyName("Term"), Description("Term"), DefaultValue("")]
        public string Term
        {
            set
            {
                this.mTerm = value;
            }
            get
            {
                return this.mTerm;
            }
        }
        [WebPartStorage(Storage.Personal), Browsable(false), Category("Miscellaneous"), FriendlyName("URL"), Description("URL"), DefaultValue("")]
        public string URLTemplate
        {
            set
            {
                this.mURLTemplate = value;
            }
            get
            {
                // A null template falls back to the site URL plus the default. A site at
                // "/sites/a/" is trimmed to "/sites/a" before the default is added, and the root
                // "/" becomes "", giving "/_layouts/OSSSearchResults.aspx?k={{$searchTerm}}".
                return (this.mURLTemplate == null ? SPContext.Current.Site.ServerRelativeUrl.TrimEnd('/') + DEFAULT_URL_TEMPLATE : this.mURLTemplate);
            }
        }
        [WebPartStorage(Storage.Personal), Browsable(false), Category("Miscellaneous"), FriendlyName("ResultLimit"), Description("ResultLimit"), DefaultValue("")]
        public int ResultLimit
        {
            set
            {
                mResultLimit = value;
            }
            get
            {
                return mResultLimit;
            }
        }
        [WebPartStorage(Storage.Personal), Browsable(false), Category("Miscellaneous"), FriendlyName("ShowOnlyUsedTerms"), Description("ShowOnlyUsedTerms"), DefaultValue("")]
        public bool ShowOnlyUsedTerms
        {
            set
            {
                this.mShowOnlyUsedTerms = value;
            }
            get
            {
                return this.mShowOnlyUsedTerms;
            }
        }

        public override ToolPart[] GetToolParts()
        {
            // The order of the array is the order in which the panes appear in the edit pane.
            ToolPart[] toolparts = new ToolPart[3];
            WebPartToolPart wptp = new WebPartToolPart();
            CustomPropertyToolPart custom = new CustomPropertyToolPart();

            toolparts[0] = custom;
            toolparts[1] = wptp;
            toolparts[2] = new TermSuggesterToolPart();

            return toolparts;
        }

        public TermSuggester()
        {
            // The empty Guid string stands for "nothing selected" in the term store, group and
            // term set settings.
            this.mTermstore = Guid.Empty.ToString();
            this.mGroup = Guid.Empty.ToString();
            this.mTermset = Guid.Empty.ToString();
            this.mResultLimit = DEFAULT_RESULT_LIMIT;
            this.mShowOnlyUsedTerms = true;
        }
    }
}

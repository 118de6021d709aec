/*
 * Renders the edit-pane settings form for a TermSuggester web part and copies the posted values
 * back onto it. RenderToolPart writes raw HTML: cascading term store, group and term set dropdowns
 * that post the page back on change, then term, result-limit, checkbox and URL template inputs.
 * Input names are the control's UniqueID plus a suffix, built during Init. Both rendering and
 * ApplyChanges read Request.Form using those same names. Posted selections take precedence over
 * the part's stored ones, so a postback redraws the lower lists for the newly chosen store or
 * group, and ApplyChanges ends by refreshing the part's user control.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using Microsoft.Office.Server;
using Microsoft.SharePoint.WebControls;

namespace SemanticSearch.TermSuggester
{
    public class TermSuggesterToolPart : ToolPart
    {
        /// <summary>
        /// These hold the form field names for each setting and stay null until Init runs, so
        /// nothing may read them before that.
        /// </summary>
        String mTermstore;
        String mGroup;
        String mTermset;
        String mTerm;
        String mResultLimit;
        String mURLTemplate;
        String mShowOnlyUsedTerms;

        /// <summary>
        /// The names are built here rather than in the constructor because UniqueID depends on the
        /// control's place in the page's control tree. The prefix keeps these names distinct from
        /// other controls' form fields.
        /// </summary>
        private void TermSuggesterToolPart_Init(object sender, EventArgs e)
        {
            mTermstore = UniqueID + "termstore";
            mGroup = UniqueID + "group";
            mTermset = UniqueID + "termset";
            mTerm = UniqueID + "term";
            mResultLimit = UniqueID + "resultlimit";
            mURLTemplate = UniqueID + "urltemplate";
            mShowOnlyUsedTerms = UniqueID + "ShowOnlyUsedTerms";
        }

        public TermSuggesterToolPart()
        {
            this.Title = "TermSuggester Webpart settings";
            this.Init += new EventHandler(TermSuggesterToolPart_Init);
        }


        /// <summary>
        /// Apply the changes done on the WebPart.
        /// </summary>
        public override void ApplyChanges()
        {
            // The cast assumes the selected web part is a TermSuggester and throws otherwise. Each
            // string setting is copied straight from the posted form, so a field missing from the
            // post sets that property to null.
            TermSuggester part = (TermSuggester)this.ParentToolPane.SelectedWebPart;
            part.TermStore   = this.Page.Request.Form[mTermstore];
            part.Group       = this.Page.Request.Form[mGroup];
            part.TermSet     = this.Page.Request.Form[mTermset];
            part.Term        = this.Page.Request.Form[mTerm];
            part.URLTemplate = this.Page.Request.Form[mURLTemplate];
            int resultLimit;
            // An empty or non-numeric limit falls back to the default: "25" gives 25, while "abc"
            // or "" gives DEFAULT_RESULT_LIMIT. A negative number such as "-3" parses and is kept.
            bool success = int.TryParse(this.Page.Request.Form[mResultLimit], out resultLimit);
            part.ResultLimit = success ? resultLimit : TermSuggester.DEFAULT_RESULT_LIMIT;
            // A checked checkbox with no value attribute posts "on". An unchecked one posts
            // nothing, so null here means false.
            part.ShowOnlyUsedTerms = this.Page.Request.Form[mShowOnlyUsedTerms] != null &&  this.Page.Request.Form[mShowOnlyUsedTerms].ToLower().Equals("on");
            // This pushes the new settings into the user control's hidden fields within the same
            // request.
            part.TermViewControl.updateParameters();

        }

        /// <summary>
        /// Left empty because RenderToolPart reads the part's properties afresh each time it draws.
        /// </summary>
        public override void SyncChanges()
        {
        }

        /// <summary>
        /// Don't apply changes on the parent WebPart, leave the original.
        /// </summary>
        public override void CancelChanges()
        {
        }


        protected override void RenderToolPart(HtmlTextWriter output)
        {
            TermSuggester part = (TermSuggester)this.ParentToolPane.SelectedWebPart;   //Get the WebPart Reference
            string allLocalization = SPUtility.GetLocalizedString("$Resources:sems_webpart_all_setting", "SemanticSearchJSResources",
                               SPContext.Current.Web.Language);
            string termstoreLocalization = SPUtility.GetLocalizedString("$Resources:sems_webpart_termstore", "SemanticSearchJSResources",
                               SPContext.Current.Web.Language);
            string groupLocalization = SPUtility.GetLocalizedString("$Resources:sems_webpart_group", "SemanticSearchJSResources",
                               SPContext.Current.Web.Language);
            string termsetLocalization = SPUtility.GetLocalizedString("$Resources:sems_webpart_termset", "SemanticSearchJSResources",
                               SPContext.Current.Web.Language);
            string termLocalization = SPUtility.GetLocalizedString("$Resources:sems_webpart_term", "SemanticSearchJSResources",
                               SPContext.Current.Web.Language);
            string urlTemplateLocalization = SPUtility.GetLocalizedString("$Resources:sems_webpart_urltemplate", "SemanticSearchJSResources",
                               SPContext.Current.Web.Language);
            string resultLimitLocalization = SPUtility.GetLocalizedString("$Resources:sems_webpart_resultlimit", "SemanticSearchJSResources",
                               SPContext.Current.Web.Language);
            string helplinkLocalization = SPUtility.GetLocalizedString("$Resources:sems_webpart_helplink", "SemanticSearchJSResources",
                               SPContext.Current.Web.Language);
            string showOnlyUsedTermsLocalization = SPUtility.GetLocalizedString("$Resources:sems_webpart_show_only_used_terms", "SemanticSearchJSResources",
                               SPContext.Current.Web.Language);

            // For the four selection values, a posted value wins over the stored one. After a
            // dropdown triggers a postback, this keeps the user's unsaved choice and lets the
            // dependent lists follow it.
            string termstoreValue = part.TermStore;
            if(this.Page.Request.Form[mTermstore] != null) {
                termstoreValue = this.Page.Request.Form[mTermstore];
            }
            string groupValue = part.Group;
            if(this.Page.Request.Form[mGroup] != null) {
                groupValue = this.Page.Request.Form[mGroup];
            }
            string termsetValue = part.TermSet;
            if(this.Page.Request.Form[mTermset] != null) {
                termsetValue = this.Page.Request.Form[mTermset];
            }
            string termValue = part.Term;
            if(this.Page.Request.Form[mTerm] != null) {
                termValue = this.Page.Request.Form[mTerm];
            }

            // The current site's taxonomy session supplies the term stores that drive all three
            // dropdowns.
            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

            output.Write("<div style=\"margin-top: 10px;\">");
            // Each select calls __doPostBack on change, so the page reloads and re-renders the
            // dependent lists from the newly posted value.
            output.Write(termstoreLocalization + "<br /><select name=\"" + mTermstore + "\" id='grasp_treeview_webpart_termstore' onchange='javascript: __doPostBack();' style=\"width: 100%\">");
            // With no term stores, only the closing tag and a message are written and no other
            // inputs render, so a later ApplyChanges reads null for them.
            if (session.TermStores.Count == 0) { // there are no available termstores
                output.Write("</select>No termstore available!</div>");
            } else {
                //if term store id is empty or 0 set to default value
                if (termstoreValue == null || termstoreValue.Equals(new Guid().ToString())) {
                    // A missing or Guid.Empty store falls back to the first store, which the loop
                    // below then marks as selected.
                    termstoreValue = session.TermStores[0].Id.ToString();
                }

                foreach (TermStore x in session.TermStores) {
                    string selectedTermstore = termstoreValue.Equals(x.Id.ToString()) ? "selected=\"true\"" : "";
                    output.Write("<option name=\"" + SPEncode.HtmlEncode(x.Name) + "\" value=\"" + SPEncode.HtmlEncode(x.Id.ToString()) + "\" " + selectedTermstore + ">" + SPEncode.HtmlEncode(x.Name) + "</option>");
                }
                output.Write("</select>");
                output.Write("</div>");

                // A stored id that matches no current store also falls back to the first store. No
                // option is marked selected in that case, and the browser shows the first one,
                // which agrees with this choice.
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termstoreValue));
                if (termStore == null) {
                    termStore = session.TermStores[0];
                }

                //Group
                output.Write("<div style=\"margin-top: 10px;\">");
                output.Write(groupLocalization + "<br /><select name=\"" + mGroup + "\" id='grasp_treeview_webpart_group' onchange='javascript: __doPostBack();' style=\"width: 100%\">");

                //if group is null or 0 set to default value
                if (groupValue == null || groupValue.Equals(new Guid().ToString())) {
                    // The "all" case is kept as the localized text, which matches no group Id. No
                    // group option gets marked, so the leading "all" option shows. The same text
                    // is compared again when deciding whether the term box is disabled.
                    groupValue = allLocalization;
                }

                // The "all" option posts Guid.Empty, which the check above turns back into the
                // "all" text on the next render.
                output.Write("<option name=\"" + allLocalization + "\" value=\"" + new Guid() + "\">" + allLocalization + "</option>");
                foreach (Group x in termStore.Groups) {
                    string selectedGroup = groupValue.Equals(x.Id.ToString()) ? "selected=\"true\"" : "";
                    output.Write("<option name=\"" + SPEncode.HtmlEncode(x.Name) + "\" value=\"" + SPEncode.HtmlEncode(x.Id.ToString()) + "\" " + selectedGroup + ">" + SPEncode.HtmlEncode(x.Name) + "</option>");
                }

                output.Write("</select>");
                output.Write("</div>");


                //Termset
                Group searchForTermSetFromGroup = termStore.Groups.FirstOrDefault(x => x.Id.ToString().Equals(groupValue));

                // The term sets listed come from the group whose Id equals groupValue. With "all"
                // or an unknown id no group matches, and only the "all" option is written.
                output.Write("<div style=\"margin-top: 10px;\">");
                output.Write(termsetLocalization + "<br /><select name=\"" + mTermset + "\" id='grasp_treeview_webpart_termset' onchange='javascript: __doPostBack();' style=\"width: 100%\">");

                //if termset is null or 0 set to default value
                if (termsetValue == null || termsetValue.Equals(new Guid().ToString())) {
                    // As with groups, the localized "all" text matches no term set Id, so no other
                    // option is marked selected.
                    termsetValue = allLocalization;
                }

                output.Write("<option name=\"" + allLocalization + "\" value=\"" + new Guid() + "\">" + allLocalization + "</option>");
                if (searchForTermSetFromGroup != null) {
                    foreach (TermSet x in searchForTermSetFromGroup.TermSets) {
                        string selectedTermset = termsetValue.Equals(x.Id.ToString()) ? "selected=\"true\"" : "";
                        output.Write("<option name=\"" + SPEncode.HtmlEncode(x.Name) + "\" value=\"" + SPEncode.HtmlEncode(x.Id.ToString()) + "\" " + selectedTermset + ">" + SPEncode.HtmlEncode(x.Name) + "</option>");
                    }
                }
                output.Write("</select>");
                output.Write("</div>");

                // The term box is disabled only while no specific group is chosen. Browsers do not
                // post disabled inputs, so in that case ApplyChanges sets Term to null.
                string readonlyOutput = groupValue == allLocalization ? "disabled=\"true\"" : "";
                //Term
                output.Write("<div style=\"margin-top: 10px;\">");
                // The term is entered as free text. The user control later resolves that label to
                // a term Id.
                output.Write(String.Format("{0}<br /><input type='text' name=\"{1}\" id='grasp_treeview_webpart_term' value=\"{2}\" style=\"width: 100%\" {3}/>", termLocalization, mTerm, SPEncode.HtmlEncode(termValue), readonlyOutput));
                output.Write("</div>");

                //ResultLimit
                output.Write("<div style=\"margin-top: 10px;\">");
                output.Write(resultLimitLocalization);
                // Unlike the four selections above, the result limit, checkbox and URL template
                // always show the saved values rather than posted ones.
                output.Write("<input type='text' name=\"" + mResultLimit + "\" id='grasp_mt_resultlimit' value=\"" + SPEncode.HtmlEncode(part.ResultLimit.ToString()) + "\" style=\"width: 100%\"/>");
                output.Write("</div>");
                
                //ShowOnlyUsedTerms
                output.Write("<div style=\"margin-top: 10px;\">");
                string checkedShowOnlyUsedTerms = part.ShowOnlyUsedTerms ? "checked=\"true\"" : "";
                output.Write(String.Format("<input type='checkbox' name=\""+mShowOnlyUsedTerms+"\" id='grasp_mt_showonlyusedterms' {0} />", checkedShowOnlyUsedTerms));
                output.Write(showOnlyUsedTermsLocalization);
                output.Write("</div>");

                //URL-Template
                output.Write("<div style=\"margin-top: 10px;margin-bottom: 10px;\">");
                output.Write(urlTemplateLocalization);
                output.Write(" (<a id=\"grasp_mt_urltemplate_help\" target=\"_blank\" href=\"http://downloads.example/free/documentation/SemanticSearchWebparts.html\">" + 
                    helplinkLocalization + "</a>)");
                // HtmlEncode keeps quotes inside the saved template from ending the value
                // attribute early.
                output.Write("<input type='text' name=\"" + mURLTemplate +"\" id='grasp_mt_urltemplate' value=\"" + SPEncode.HtmlEncode(part.URLTemplate) + "\" style=\"width: 100%\"/>");
                output.Write("</div>");
            }
        }
    }
}

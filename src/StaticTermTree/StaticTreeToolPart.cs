/*
 * Renders and saves the edit-pane settings of a StaticTermTree web part. The Init handler builds
 * form field names by prefixing the control's UniqueID. RenderToolPart writes those names into the
 * HTML, and ApplyChanges reads the posted form back under the same names, so Init must have run
 * before either. The term store, group and term set drop-downs post back on change, and each list
 * is rebuilt from the selection above it. Checkboxes and text fields are filled from the web
 * part's stored values. ApplyChanges copies the posted values onto the selected web part, turning
 * checkbox posts into booleans and clamping the result limit.
 */
using System;
using System.Linq;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Taxonomy.Generic;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;

namespace SemanticSearch.StaticTermTree
{
    public class StaticTreeToolPart : ToolPart
    {
        /// <summary>
        /// These fields hold HTML form field names, not setting values. Each is used as the name
        /// attribute when rendering and as the key into Request.Form when reading back.
        /// </summary>
        private string mTermstore;
        private string mGroup;
        private string mTermSet;
        private string mHideTerms;
        private string mShowResultCount;
        private string mResultLimit;
        private string mExtraQueryConstraint;
        private string mResultSource;
        private string mAggregateResultCount;
        private string mExpandTree;

        private void StaticTreeToolPart_Init(object sender, EventArgs e)
        {
            // UniqueID is unique per control on the page, so these posted names cannot collide
            // with fields of other controls.
            mTermstore = this.UniqueID + "termstore";
            mGroup = this.UniqueID + "group";
            mTermSet = this.UniqueID + "mTermSet";
            mHideTerms = this.UniqueID + "mHideTerms";
            mShowResultCount = this.UniqueID + "mShowResultCount";
            mResultLimit = this.UniqueID + "mResultLimit";
            mExtraQueryConstraint = this.UniqueID + "mExtraQueryConstraint";
            mResultSource = this.UniqueID + "mResultSource";
            mAggregateResultCount = this.UniqueID + "mAggregateResultCount";
            mExpandTree = this.UniqueID + "mExpandTree";
        }

        public StaticTreeToolPart()
        {
            this.Title = "StaticTree Webpart settings";
            // Names are assigned in Init, which is raised early in the page life cycle, ahead of
            // rendering and of the form reads in ApplyChanges.
            this.Init += new EventHandler(StaticTreeToolPart_Init);
        }
        public override void ApplyChanges()
        {
            // The cast throws InvalidCastException if the pane's selected web part is not a
            // StaticTermTree.
            StaticTermTree webpart = (StaticTermTree)this.ParentToolPane.SelectedWebPart;
            webpart.TermStore = this.Page.Request.Form[mTermstore];
            webpart.Group = this.Page.Request.Form[mGroup];
            webpart.Termset = this.Page.Request.Form[mTermSet];
            // A checked checkbox posts "on" unless it has its own value attribute. An unchecked
            // one is not posted at all, so a null field means false. ToLower makes the comparison
            // ignore case.
            webpart.HideTerms = this.Page.Request.Form[mHideTerms] != null && this.Page.Request.Form[mHideTerms].ToLower().Equals("on");
            webpart.ShowResultCount = this.Page.Request.Form[mShowResultCount] != null && this.Page.Request.Form[mShowResultCount].ToLower().Equals("on");
            int resultLimit;
            // TryParse fails on null, empty, non-numeric or out-of-range text, and the default
            // limit is used. Only the upper bound is clamped: "abc" gives DEFAULT_RESULT_LIMIT,
            // "70000" becomes 50000, and "-5" is stored as -5.
            bool success = Int32.TryParse(this.Page.Request.Form[mResultLimit], out resultLimit);
            webpart.ResultLimit = success ? resultLimit : StaticTermTree.DEFAULT_RESULT_LIMIT;
            webpart.ResultLimit = webpart.ResultLimit > 50000 ? 50000 : webpart.ResultLimit;
            // Free-text fields are stored exactly as posted and become null if the field was not
            // in the form.
            webpart.ExtraQueryConstraint = this.Page.Request.Form[mExtraQueryConstraint];
            webpart.ResultSource = this.Page.Request.Form[mResultSource];
            webpart.AggregateResultCount = this.Page.Request.Form[mAggregateResultCount] != null && this.Page.Request.Form[mAggregateResultCount].ToLower().Equals("on");
            webpart.ExpandTree = this.Page.Request.Form[mExpandTree] != null && this.Page.Request.Form[mExpandTree].ToLower().Equals("on");
        }

        /// <summary>
        /// Nothing is done here, because RenderToolPart reads the current values straight from the
        /// web part each time it renders.
        /// </summary>
        public override void SyncChanges()
        {
        }

        public override void CancelChanges()
        {
        }

        protected override void RenderToolPart(HtmlTextWriter output)
        {
            StaticTermTree webpart = (StaticTermTree)this.ParentToolPane.SelectedWebPart;

            // Labels come from the SemanticSearchJSResources resource file in the current web's
            // language. _all_setting is also reused below as the internal marker for "no group".
            string _all_setting = SPUtility.GetLocalizedString("$Resources:sems_webpart_all_setting", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string _termstore = SPUtility.GetLocalizedString("$Resources:sems_webpart_termstore", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string _group = SPUtility.GetLocalizedString("$Resources:sems_webpart_group", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string _termset = SPUtility.GetLocalizedString("$Resources:sems_webpart_termset", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string _no_choice = SPUtility.GetLocalizedString("$Resources:sems_webpart_no_choice", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string _hideterms = SPUtility.GetLocalizedString("$Resources:sems_webpart_hideterms", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string _showresultcount = SPUtility.GetLocalizedString("$Resources:sems_webpart_showresultcount", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string _resultlimit = SPUtility.GetLocalizedString("$Resources:sems_webpart_resultlimit", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string _extraqueryconstraint = SPUtility.GetLocalizedString("$Resources:sems_webpart_query_text", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string _resultsource = SPUtility.GetLocalizedString("$Resources:sems_webpart_resultsourceid", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string _aggregateresultcount = SPUtility.GetLocalizedString("$Resources:sems_webpart_aggregateresultcount", "SemanticSearchJSResources", SPContext.Current.Web.Language);
            string _expandtree = SPUtility.GetLocalizedString("$Resources:sems_webpart_expandtree", "SemanticSearchJSResources", SPContext.Current.Web.Language);

            // A posted value takes precedence over the saved one. After a drop-down postback, the
            // new selection drives the cascading lists before ApplyChanges has stored it.
            var termstoreValue = webpart.TermStore;
            if (Page.Request.Form[mTermstore] != null)
            {
                termstoreValue = Page.Request.Form[mTermstore];
            }
            var groupValue = webpart.Group;
            if (Page.Request.Form[mGroup] != null)
            {
                groupValue = Page.Request.Form[mGroup];
            }
            var termsetValue = webpart.Termset;
            if (Page.Request.Form[mTermSet] != null)
            {
                termsetValue = Page.Request.Form[mTermSet];
            }

            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

            output.Write("<div style=\"margin-top: 10px;\">");
            // __doPostBack submits the form on change, so the page renders again with the group
            // list built from the newly picked term store.
            output.Write(_termstore + "<br /><select name=\"" + mTermstore + "\" id='grasp_treeview_webpart_termstore' onchange='javascript: __doPostBack();' style=\"width: 100%\">");

            // With no term stores, the select is closed empty and no group, term set, checkbox or
            // text field is written.
            if (session.TermStores.Count == 0)
            {
                output.Write("</select>No termstore available!</div>");
            }
            else
            {
                // A null or empty-Guid term store falls back to the first store's id, so one store
                // option is marked selected.
                if (termstoreValue == null || termstoreValue.Equals(Guid.Empty.ToString()))
                {
                    termstoreValue = session.TermStores[0].Id.ToString();
                }

                foreach (TermStore x in session.TermStores)
                {
                    var selected = termstoreValue.Equals(x.Id.ToString()) ? "selected=\"true\"" : "";
                    output.Write("<option name=\"" + SPEncode.HtmlEncode(x.Name) + "\" value=\"" + SPEncode.HtmlEncode(x.Id.ToString()) + "\" " + selected + ">" + SPEncode.HtmlEncode(x.Name) + "</option>");
                }
                output.Write("</select>");
                output.Write("</div>");

                // If the posted id matches no store, for example a store that no longer exists,
                // the group list is built from the first store.
                var ts = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termstoreValue));
                if (ts == null)
                {
                    ts = session.TermStores[0];
                }

                output.Write("<div style=\"margin-top: 10px;\">");
                output.Write(_group + "<br /><select name=\"" + mGroup + "\" id='grasp_treeview_webpart_group' onchange='javascript: __doPostBack();' style=\"width: 100%\">");

                // A null or empty-Guid group becomes the localized "all" text. That text matches
                // no group id, so no group option is marked and the lookup below finds no group.
                if (groupValue == null || groupValue.Equals(Guid.Empty.ToString()))
                {
                    groupValue = _all_setting;
                }

                // This first option posts Guid.Empty, which the check above maps back to "no
                // group" on the next render.
                output.Write("<option name=\"" + _all_setting + "\" value=\"" + Guid.Empty.ToString() + "\">" + _no_choice + "</option>");

                foreach (Group x in ts.Groups)
                {
                    var selected = groupValue.Equals(x.Id.ToString()) ? "selected=\"true\"" : "";
                    output.Write("<option name=\"" + SPEncode.HtmlEncode(x.Name) + "\" value=\"" + SPEncode.HtmlEncode(x.Id.ToString()) + "\" " + selected + ">" + SPEncode.HtmlEncode(x.Name) + "</option>");
                }
                output.Write("</select>");
                output.Write("</div>");

                // g is null when no group is chosen or when the posted group id is not in the
                // current store, for example right after switching term store. The term set list
                // is then left without options.
                var g = ts.Groups.FirstOrDefault(x => x.Id.ToString().Equals(groupValue));

                output.Write("<div style=\"margin-top: 10px;\">");
                output.Write(_termset + "<br /><select name=\"" + mTermSet + "\" id='grasp_treeview_webpart_termset' onchange='javascript: __doPostBack();' style=\"width: 100%\">");

                if (g != null)
                {
                    // The empty-value option posts an empty string, which ApplyChanges stores as
                    // the Termset.
                    output.Write(string.Format("<option value=\"\">{0}</option>", _no_choice));
                    foreach (TermSet x in g.TermSets)
                    {
                        var selected = termsetValue != null && termsetValue.Equals(x.Id.ToString()) ? "selected=\"true\"" : "";
                        output.Write("<option name=\"" + SPEncode.HtmlEncode(x.Name) + "\" value=\"" + SPEncode.HtmlEncode(x.Id.ToString()) + "\" " + selected + ">" + SPEncode.HtmlEncode(x.Name) + "</option>");
                    }
                }
                output.Write("</select>");
                output.Write("</div>");

                output.Write("<div style=\"margin-top: 10px;\">");
                // Unlike the drop-downs, the checkboxes and text fields use stored values only.
                // Unsaved edits to them are replaced by the stored values after a drop-down
                // postback.
                var hideTerms = webpart.HideTerms ? "checked=\"true\"" : "";
                output.Write(string.Format("<input type='checkbox' name=\"" + mHideTerms + "\" id='grasp_treeview_webpart_hideterm' {0} />", hideTerms));
                output.Write(_hideterms);
                output.Write("</div>");

                output.Write("<div style=\"margin-top: 10px;\">");
                var showResultCount = webpart.ShowResultCount ? "checked=\"true\"" : "";
                output.Write(string.Format("<input type='checkbox' name=\"" + mShowResultCount + "\" id='grasp_treeview_webpart_showresultcount' {0} />", showResultCount));
                output.Write(_showresultcount);
                output.Write("</div>");

                output.Write("<div style=\"margin-top: 10px;\">");
                var aggregateResultCount = webpart.AggregateResultCount ? "checked=\"true\"" : "";
                output.Write(string.Format("<input type='checkbox' name=\"" + mAggregateResultCount + "\" id='grasp_treeview_webpart_aggregateresultcount' {0} />", aggregateResultCount));
                output.Write(_aggregateresultcount);
                output.Write("</div>");

                output.Write("<div style=\"margin-top: 10px;\">");
                var expandTree = webpart.ExpandTree ? "checked=\"true\"" : "";
                output.Write(string.Format("<input type='checkbox' name=\"" + mExpandTree + "\" id='grasp_treeview_webpart_expandtree' {0} />", expandTree));
                output.Write(_expandtree);
                output.Write("</div>");

                output.Write("<div style=\"margin-top: 10px;margin-bottom: 10px;\">");
                // The "max. 50000" note in the label matches the clamp applied in ApplyChanges.
                output.Write(_resultlimit + " (max. 50000)");
                output.Write("<input type='text' name=\"" + mResultLimit + "\" id='grasp_treerefiner_resultlimit' value=\"" + SPEncode.HtmlEncode(webpart.ResultLimit.ToString()) + "\" style=\"width: 100%\"/>");
                output.Write("</div>");

                output.Write("<div style=\"margin-top: 10px;margin-bottom: 10px;\">");
                output.Write(_extraqueryconstraint);
                // Values are HTML-encoded so that quotes or angle brackets in the stored text stay
                // inside the textarea and attribute.
                output.Write("<textarea cols='30' rows='5' name=\"" + mExtraQueryConstraint + "\" id='grasp_treerefiner_extraqueryconstraint' style=\"width: 100%\">" + SPEncode.HtmlEncode(webpart.ExtraQueryConstraint.ToString()) + "</textarea>");
                output.Write("</div>");

                output.Write("<div style=\"margin-top: 10px;margin-bottom: 10px;\">");
                output.Write(_resultsource);
                output.Write("<input type='text' name=\"" + mResultSource + "\" id='grasp_treerefiner_resultsource' style=\"width: 100%\" value=\"" + SPEncode.HtmlEncode(webpart.ResultSource.ToString()) + "\"/>");
                output.Write("</div>");
            }
        }
    }
}

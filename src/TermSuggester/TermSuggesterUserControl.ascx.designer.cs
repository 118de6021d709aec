namespace SemanticSearch.TermSuggester
{
    public partial class TermSuggesterUserControl
    {
        protected System.Web.UI.WebControls.HiddenField grasp_term_suggest_termstore;
        protected System.Web.UI.WebControls.HiddenField grasp_term_suggest_group;
        protected System.Web.UI.WebControls.HiddenField grasp_term_suggest_termset;
        protected System.Web.UI.WebControls.HiddenField grasp_term_suggest_term;
        protected System.Web.UI.WebControls.HiddenField grasp_term_suggest_limit;
        protected System.Web.UI.WebControls.HiddenField grasp_term_suggest_url_template;
        protected System.Web.UI.WebControls.HiddenField grasp_term_suggest_showonlyusedterms;
        protected System.Web.UI.WebControls.Label grasp_term_suggest_error_label;
    }
}

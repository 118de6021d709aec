<%@ Control Language="C#" AutoEventWireup="true" Inherits="SemanticSearch.TermSuggester.TermSuggesterUserControl" %>
<div class="grasp_term_suggest">
    <asp:HiddenField ID="grasp_term_suggest_termstore" runat="server" />
    <asp:HiddenField ID="grasp_term_suggest_group" runat="server" />
    <asp:HiddenField ID="grasp_term_suggest_termset" runat="server" />
    <asp:HiddenField ID="grasp_term_suggest_term" runat="server" />
    <asp:HiddenField ID="grasp_term_suggest_limit" runat="server" />
    <asp:HiddenField ID="grasp_term_suggest_url_template" runat="server" />
    <asp:HiddenField ID="grasp_term_suggest_showonlyusedterms" runat="server" />
    <input type="text" class="grasp_term_suggest_input" />
    <asp:Label ID="grasp_term_suggest_error_label" runat="server" />
</div>

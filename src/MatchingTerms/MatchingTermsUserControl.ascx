<%@ Control Language="C#" AutoEventWireup="true" Inherits="SemanticSearch.MatchingTerms.MatchingTermsUserControl" %>
<div class="grasp_matchingterms_webpart">
    <asp:HiddenField ID="jsonData" runat="server" />
    <asp:Panel ID="ControlPanel" runat="server" CssClass="grasp_matchingterms_controlpanel">
        <input type="text" class="grasp_matchingterms_input" />
        <asp:Button ID="SearchForTerm" runat="server" Text="Search" OnClick="SearchForTerm_Click" />
    </asp:Panel>
    <asp:Panel ID="MatchingTermsView" runat="server" CssClass="grasp_matchingterms_view" />
</div>

<%@ Control Language="C#" AutoEventWireup="true" Inherits="SemanticSearch.RelatedTerms.RelatedTermsUserControl" %>
<div class="grasp_relatedterms_webpart">
    <asp:HiddenField ID="jsonData" runat="server" />
    <asp:Panel ID="ControlPanel" runat="server" CssClass="grasp_relatedterms_controlpanel">
        <input type="text" class="grasp_relatedterms_input" />
        <asp:Button ID="SearchForTerm" runat="server" Text="Search" OnClick="SearchForTerm_Click" />
    </asp:Panel>
    <asp:Panel ID="RelatedTermsView" runat="server" CssClass="grasp_relatedterms_view" />
</div>

<%-- Stand-in for SharePoint Server 2013: the search results page, with a search box (k) and the six web parts.
     ?edit=<web part id> shows the tool pane of that web part. --%>
<%@ Page Language="C#" AutoEventWireup="false" Inherits="SemanticSearchHost.SearchResultsPage" %>
<%@ Register Assembly="SemanticSearch" Namespace="SemanticSearch.MatchingTerms" TagPrefix="mt" %>
<%@ Register Assembly="SemanticSearch" Namespace="SemanticSearch.RelatedTerms" TagPrefix="rt" %>
<%@ Register Assembly="SemanticSearch" Namespace="SemanticSearch.TermSuggester" TagPrefix="ts" %>
<%@ Register Assembly="SemanticSearch" Namespace="SemanticSearch.TreeRefiner" TagPrefix="tr" %>
<%@ Register Assembly="SemanticSearch" Namespace="SemanticSearch.StaticTermTree" TagPrefix="st" %>
<%@ Register Assembly="SemanticSearch" Namespace="SemanticSearch.QueryFacets" TagPrefix="qf" %>
<%@ Register Assembly="Microsoft.SharePoint" Namespace="Microsoft.SharePoint.WebControls" TagPrefix="SharePoint" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Search</title>
    <link rel="icon" href="data:," />
    <SharePoint:CssLink runat="server" />
</head>
<body>
    <form action="OSSSearchResults.aspx" method="get">
        <input type="text" name="k" value="<%= Server.HtmlEncode(Request.QueryString["k"]) %>" />
        <input type="submit" value="Search" />
        Edit: <a href="?edit=TreeRefiner">TreeRefiner</a> <a href="?edit=StaticTermTree">StaticTermTree</a> <a href="?edit=QueryFacets">QueryFacets</a>
        <a href="?edit=MatchingTerms">MatchingTerms</a> <a href="?edit=RelatedTerms">RelatedTerms</a> <a href="?edit=TermSuggester">TermSuggester</a>
    </form>
    <form id="aspnetForm" runat="server">
        <asp:PlaceHolder ID="ToolPaneHolder" runat="server" />
        <table>
            <tr>
                <td style="vertical-align: top; width: 300px">
                    <tr:TreeRefiner ID="TreeRefiner" runat="server" />
                    <st:StaticTermTree ID="StaticTermTree" runat="server" />
                </td>
                <td style="vertical-align: top">
                    <qf:QueryFacets ID="QueryFacets" runat="server" />
                    <ts:TermSuggester ID="TermSuggester" runat="server" />
                    <h3>MatchingTerms</h3>
                    <mt:MatchingTerms ID="MatchingTerms" runat="server" />
                    <h3>RelatedTerms</h3>
                    <rt:RelatedTerms ID="RelatedTerms" runat="server" />
                </td>
            </tr>
        </table>
    </form>
</body>
</html>

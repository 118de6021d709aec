<%@ Page Language="C#" AutoEventWireup="true" Inherits="SemanticSearch.Layouts.SemanticSearchAjax" %>
<!DOCTYPE html>
<html>
<head><title>SemanticSearchAjax</title></head>
<body></body>
</html>

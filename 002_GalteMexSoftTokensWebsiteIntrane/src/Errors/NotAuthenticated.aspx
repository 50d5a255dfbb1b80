<%@ Page Language="C#" AutoEventWireup="true" Inherits="GalteMex.SoftTokens.Website.Intranet.Errors.NotAuthenticatedPage" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>Translate(errorHasOccured)</title><style> body { font-family: sans-serif; margin: 1em 2em; } </style></head>
<body>
  <form id="form1" runat="server">
  <h1>Translate(errLoggedInTitle)</h1>
  <p>Translate(errLoggedInIssue)</p>
  <p>Translate(errCause): <span id="exceptionMessage"><%= HttpUtility.HtmlEncode(ExceptionMessage) %></span></p>
  <p><a href="../Logon.aspx">Translate(logonTitle)</a></p>
  </form>
</body>
</html>

<%@ Page Language="C#" AutoEventWireup="true" Inherits="GalteMex.SoftTokens.Website.Intranet.Errors.ErrorConnectingToADAM" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>Translate(errorHasOccured)</title><style> body { font-family: sans-serif; margin: 1em 2em; } </style></head>
<body>
  <form id="form1" runat="server">
  <h1>Translate(errConnectionTitle)</h1>
  <p>Translate(errConnectionIssue)</p>
  <p>Translate(errCause): <span id="exceptionMessage"><%= HttpUtility.HtmlEncode(ExceptionMessage) %></span></p>
  <p>Domain: <%= HttpUtility.HtmlEncode(DomainName) %> </p>
  <p>Translate(errSysadmin)</p>
  </form>
</body>
</html>

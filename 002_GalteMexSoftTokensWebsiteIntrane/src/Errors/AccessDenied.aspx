<%@ Page Language="C#" AutoEventWireup="true" Inherits="GalteMex.SoftTokens.Website.Intranet.Errors.AccessDeniedPage" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>Translate(errorHasOccured)</title><style> body { font-family: sans-serif; margin: 1em 2em; } </style></head>
<body>
  <form id="form1" runat="server">
  <h1>Translate(errDeniedTitle)</h1>
  <p>Translate(errDeniedIssue)</p>
  <p>Translate(errCause): <span id="exceptionMessage"><%= HttpUtility.HtmlEncode(ExceptionMessage) %></span></p>
  <p>Website account: <%= HttpUtility.HtmlEncode(WebsiteUsername) %> &middot; configuration server: <%= HttpUtility.HtmlEncode(AdamServer) %></p>
  <h2>Translate(errFixTitle)</h2>
  <p>Translate(errDeniedFix)</p>
  <%-- The grant script names Windows SIDs (Mono has no WindowsIdentity.User). --%>
  <% if (Environment.OSVersion.Platform == PlatformID.Win32NT) { %><pre id="fixScript"><%= HttpUtility.HtmlEncode(FixScript) %></pre><% } %>
  </form>
</body>
</html>

<%@ Page Language="C#" AutoEventWireup="true" Inherits="GalteMex.SoftTokens.Website.Intranet.Errors.ErrorLoadingKEK" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>Translate(errorHasOccured)</title><style> body { font-family: sans-serif; margin: 1em 2em; } </style></head>
<body>
  <form id="form1" runat="server">
  <h1>Translate(errKekUsageTitle)</h1>
  <p>Translate(errKekUsageIssue)</p>
  <p>Translate(errCause): <span id="exceptionMessage"><%= HttpUtility.HtmlEncode(ExceptionMessage) %></span></p>
  <h2>Translate(errFixTitle)</h2>
  <p>Translate(errKekUsageFix1)</p>
  <%-- The grant script names Windows SIDs (Mono has no WindowsIdentity.User). --%>
  <% if (Environment.OSVersion.Platform == PlatformID.Win32NT) { %><pre id="fixScript"><%= HttpUtility.HtmlEncode(FixScript) %></pre><% } %>
  </form>
</body>
</html>

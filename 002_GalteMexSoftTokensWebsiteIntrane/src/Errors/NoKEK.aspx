<%@ Page Language="C#" AutoEventWireup="true" Inherits="GalteMex.SoftTokens.Website.Intranet.Errors.NoKekPage" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>Translate(errorHasOccured)</title><style> body { font-family: sans-serif; margin: 1em 2em; } </style></head>
<body>
  <form id="form1" runat="server">
  <h1>Translate(errKekTitle)</h1>
  <p>Translate(errKekeIssue)</p>
  <p>Translate(errCause): <span id="exceptionMessage"><%= HttpUtility.HtmlEncode(ExceptionMessage) %></span></p>
  <p>Settings: <%= HttpUtility.HtmlEncode(SettingsConfigPath) %></p>
  <p>Translate(errSysadmin)</p>
  </form>
</body>
</html>

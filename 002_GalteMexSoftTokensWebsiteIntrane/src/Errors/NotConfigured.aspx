<%@ Page Language="C#" AutoEventWireup="true" Inherits="GalteMex.SoftTokens.Website.Intranet.Errors.ErrorResponsePage" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>Translate(errorHasOccured)</title><style> body { font-family: sans-serif; margin: 1em 2em; } </style></head>
<body>
  <h1>Not configured</h1>
  <p>Translate(errCause): <span id="exceptionMessage"><%= HttpUtility.HtmlEncode(ExceptionMessage) %></span></p>
  <p>Settings: <span id="settingsConfigPath"><%= HttpUtility.HtmlEncode(SettingsConfigPath) %></span></p>
  <p>Translate(errSysadmin)</p>
</body>
</html>

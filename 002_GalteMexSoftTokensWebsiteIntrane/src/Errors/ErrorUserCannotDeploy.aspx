<%@ Page Language="C#" AutoEventWireup="true" Inherits="GalteMex.SoftTokens.Website.Intranet.Errors.ErrorUserCannotDeploy" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>Translate(errorHasOccured)</title><style> body { font-family: sans-serif; margin: 1em 2em; } </style></head>
<body>
  <h1>Translate(errDeployTitle)</h1>
  <p>Translate(errDeployIssue1)</p>
  <% if (RequestContext != null) { %>
  <p>Translate(userName): <%= HttpUtility.HtmlEncode(RequestContext.UserAccountName) %> &middot;
     Translate(emailAddress): <%= HttpUtility.HtmlEncode(RequestContext.UserEmailAddress) %> &middot;
     Translate(cellPhoneNumber): <%= HttpUtility.HtmlEncode(RequestContext.UserMobileNumber) %></p>
  <% } %>
  <% if (GlobalContext != null) { %>
  <ul>
    <li>Translate(errDeploySoftToken): <%= GlobalContext.softAssignAvailable %></li>
    <li>Translate(errDeployHardToken): <%= GlobalContext.hardAssignAvailable %></li>
    <li>Translate(errDeployEmail): <%= GlobalContext.emailDeliveryAvailable %></li>
    <li>Translate(errDeployMobile): <%= GlobalContext.smsDeliveryAvailable %></li>
  </ul>
  <% } %>
  <p>Translate(errCause): <span id="exceptionMessage"><%= HttpUtility.HtmlEncode(ExceptionMessage) %></span></p>
  <p>Translate(errDeployContact)</p>
</body>
</html>

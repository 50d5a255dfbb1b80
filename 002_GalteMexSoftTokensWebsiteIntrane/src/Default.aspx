<%@ Page Language="C#" AutoEventWireup="true" Inherits="GalteMex.SoftTokens.Website.Intranet.Default" %>
<!DOCTYPE html>
<html>
<head>
  <meta charset="utf-8" />
  <title>Translate(homeTitle)</title>
  <style>
    body { font-family: sans-serif; margin: 1em 2em; }
    fieldset { margin: .5em 0; }
    label { margin-right: 1em; }
    #reply { background: #eee; padding: .5em; min-height: 1.5em; white-space: pre-wrap; }
  </style>
</head>
<body>
  <h1>Translate(homeHeader)</h1>
  <% if (RequestContext != null) { %>
  <p>Translate(welcomeTo) <b id="userName"><%= HttpUtility.HtmlEncode(RequestContext.UserCommonName) %></b>
    (<span id="userAccount"><%= HttpUtility.HtmlEncode(RequestContext.UserAccountName) %></span>)
    &middot; Translate(emailAddress): <span id="userEmail"><%= HttpUtility.HtmlEncode(RequestContext.UserEmailAddress) %></span>
    &middot; Translate(cellPhoneNumber): <span id="userMobile"><%= HttpUtility.HtmlEncode(RequestContext.UserMobileNumber) %></span>
    &middot; existing tokens: <span id="hasTokens"><%= RequestContext.HasExistingTokens %></span>
    &middot; demo KEK: <span id="demoKek"><%= RequestContext.UsingDemoKEK %></span>
    &middot; provisioning allowed: <span id="allowProvisioning"><%= RequestContext.AllowProvisioning %></span></p>
  <% if (!RequestContext.AllowProvisioning) { %><p id="noMoreProvisioning">Translate(noMoreProvisioning)</p><% } %>
  <% } %>

  <!-- The page's flags, as its class sets them. -->
  <form id="formInstall" runat="server">
    <asp:HiddenField ID="textFlagHardAssignAvailable" runat="server" />
    <asp:HiddenField ID="textFlagSoftAssignAvailable" runat="server" />
    <asp:HiddenField ID="textFlagUsesPIN" runat="server" />
    <asp:HiddenField ID="textFlagRequiresPIN" runat="server" />
    <asp:HiddenField ID="textFlagRequiresLogin" runat="server" />
    <asp:HiddenField ID="textFlagEnableUnassign" runat="server" />
    <asp:HiddenField ID="textFlagBackHome" runat="server" />
    <asp:HiddenField ID="textFlagSmsConfigurableForUser" runat="server" />
    <asp:HiddenField ID="textFlagUserManage" runat="server" />
    <asp:HiddenField ID="textFlagEmailConfigurableForUser" runat="server" />
    <asp:HiddenField ID="textFlagDisplayLinkAsQRCodeEnabled" runat="server" />
    <asp:HiddenField ID="textFlagMobileNumberEditable" runat="server" />
    <asp:HiddenField ID="textFlagEmailEditable" runat="server" />
    <asp:HiddenField ID="installFlag" runat="server" />
    <asp:HiddenField ID="textFlagUsingv5" runat="server" />
    <asp:HiddenField ID="textFlagUsingOld" runat="server" />
    <asp:HiddenField ID="textFlagEnableManagement" runat="server" />
    <asp:HiddenField ID="textFlagEnableReqHardToken" runat="server" />
    <asp:HiddenField ID="textFlagNumericPassword" runat="server" />
    <asp:HiddenField ID="textFlagTokenMaxPinLength" runat="server" />
    <asp:HiddenField ID="textFlagTokenMinPinLength" runat="server" />
  </form>
  <p id="flags"></p>

  <h2>Reply</h2>
  <div id="reply"></div>
  <img id="qrcode" alt="QR code" style="display:none" />

  <fieldset data-flags="SoftAssignAvailable DisplayLinkAsQRCodeEnabled"><legend>Translate(displayLinkInQRCode)</legend>
    <form data-action="display-qrcode"><label>Device <select name="deviceType"><option value="iphone">iPhone</option><option value="android">Android</option><option value="blackberry">BlackBerry</option><option value="windowsMobile">Windows</option><option value="java">Java</option><option value="other">Other</option></select></label><label>Translate(pin) <input name="PIN" type="password" /></label><button>Translate(submit)</button></form></fieldset>
  <fieldset data-flags="SoftAssignAvailable SmsConfigurableForUser"><legend>Translate(sendLinkViaSms)</legend>
    <form data-action="sms"><label>Translate(cellPhoneNumber) <input name="mobile" value="<%= HttpUtility.HtmlAttributeEncode(RequestContext == null ? "" : RequestContext.UserMobileNumber) %>" /></label><label>Device <select name="deviceType"><option value="iphone">iPhone</option><option value="android">Android</option><option value="blackberry">BlackBerry</option><option value="windowsMobile">Windows</option><option value="java">Java</option><option value="other">Other</option></select></label><label>Translate(pin) <input name="PIN" type="password" /></label><button>Translate(submit)</button></form></fieldset>
  <fieldset data-flags="SoftAssignAvailable EmailConfigurableForUser"><legend>Translate(sendLinkViaEmail)</legend>
    <form data-action="email"><label>Translate(emailAddress) <input name="email" value="<%= HttpUtility.HtmlAttributeEncode(RequestContext == null ? "" : RequestContext.UserEmailAddress) %>" /></label><label>Device <select name="deviceType"><option value="iphone">iPhone</option><option value="android">Android</option><option value="blackberry">BlackBerry</option><option value="windowsMobile">Windows</option><option value="java">Java</option><option value="other">Other</option></select></label><label>Translate(pin) <input name="PIN" type="password" /></label><button>Translate(submit)</button></form></fieldset>
  <fieldset data-flags="HardAssignAvailable"><legend>Translate(hardTokenAutoassign)</legend>
    <form data-action="autotoken"><label>Translate(tokenValue) <input name="tokens" /></label><label>Translate(pin) <input name="htpin" type="password" /></label><button>Translate(submit)</button></form></fieldset>
  <fieldset data-flags="Usingv5"><legend>Translate(buttonProvisionDesktop)</legend>
    <form data-action="version5"><label>Translate(enterLoadingCode) <input name="code" /></label><label>Translate(pin) <input name="pin2" type="password" /></label><button>Translate(submit)</button></form></fieldset>
  <fieldset><legend>Translate(verification)</legend>
    <form data-action="feedback-yes"><button>Translate(succeeded)</button></form>
    <form data-action="feedback-no"><input type="hidden" name="installFlag" value="0" /><label>Feedback <input name="textFeedback" /></label><label>Device <input name="textFeedback2" /></label><button>Translate(failed)</button></form></fieldset>
  <fieldset data-flags="EnableManagement"><legend>Translate(titleTokenManagement)</legend>
    <form data-action="manage-get"><button>List tokens</button></form>
    <form data-action="manage-unassign-"><label>Translate(tokenSerial) <input name="serial" /></label><button>Unassign</button></form>
    <form data-action="manage-enable-"><label>Translate(tokenSerial) <input name="serial" /></label><button>Enable</button></form>
    <form data-action="manage-disable-"><label>Translate(tokenSerial) <input name="serial" /></label><button>Disable</button></form>
    <form data-action="manage-pin-"><label>Translate(tokenSerial) <input name="serial" /></label><label>Translate(pin) <input name="newpin" /></label><button>Set PIN</button></form>
    <form data-action="manage-changeid"><button>Change id</button></form></fieldset>
  <fieldset><legend>Translate(tokenManagementLogon)</legend>
    <form data-action="login"><label>Translate(userName) <input name="username" /></label><label>Translate(password) <input name="password" type="password" /></label><label>Translate(otp) <input name="otp" /></label><button>Translate(submit)</button></form></fieldset>
  <fieldset data-flags="EnableReqHardToken"><legend>Translate(requestHardTokenForm)</legend>
    <form data-action="mail"><label>Translate(requestHardFormName) <input name="shipName" /></label><label>Translate(requestHardFormAddress) <input name="shipAddr" /></label><label>Translate(requestHardFormPhone) <input name="shipPhone" /></label><label>Employee <input name="shipEmployee" /></label><label>Translate(requestHardFormEmail) <input name="emailAddr" /></label><button>Translate(submit)</button></form></fieldset>
  <% if (logoutAvailable) { %>
  <form method="post"><input type="hidden" name="action" value="logout" /><button>Translate(logOut)</button></form>
  <% } %>

  <script>
    // Each action is posted here as its client did: form fields, X-Requested-With and the session id.
    var sessionID = '<%= Session.SessionID %>';
    var flags = [];
    document.querySelectorAll('#formInstall input[type=hidden][id^=textFlag]').forEach(function (f) { flags.push(f.id.substring(8) + '=' + f.value); });
    document.getElementById('flags').textContent = flags.join(' ');
    // What the flags do not offer is not shown.
    document.querySelectorAll('fieldset[data-flags]').forEach(function (f) {
      f.getAttribute('data-flags').split(' ').forEach(function (n) { if (document.getElementById('textFlag' + n).value === '0') f.style.display = 'none'; });
    });
    document.querySelectorAll('form[data-action]').forEach(function (form) {
      form.addEventListener('submit', function (ev) {
        ev.preventDefault();
        var p = new URLSearchParams(new FormData(form));
        var action = form.getAttribute('data-action');
        if (p.has('serial')) { action += p.get('serial'); p.delete('serial'); }
        if (p.has('newpin')) { action += ' ' + p.get('newpin'); p.delete('newpin'); }
        p.set('action', action);
        p.set('sessionID', sessionID);
        var x = new XMLHttpRequest();
        x.open('POST', location.pathname);
        x.setRequestHeader('X-Requested-With', 'XMLHttpRequest');
        x.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');
        x.onload = function () {
          document.getElementById('reply').textContent = x.responseText;
          var img = document.getElementById('qrcode');
          img.style.display = 'none';
          if (action === 'display-qrcode') {
            try {
              var r = JSON.parse(x.responseText);
              if (r.Result) { img.src = 'data:image/png;base64,' + r.Message; img.style.display = ''; }
            } catch (e) { }
          }
        };
        x.send(p.toString());
      });
    });
  </script>
</body>
</html>

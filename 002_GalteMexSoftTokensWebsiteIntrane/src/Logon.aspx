<%@ Page Language="C#" AutoEventWireup="true" Inherits="GalteMex.SoftTokens.Website.Intranet.Logon" %>
<!DOCTYPE html>
<html>
<head>
  <meta charset="utf-8" />
  <title>Translate(logonTitle) - <%= HttpUtility.HtmlEncode(CompanyName) %></title>
  <style> body { font-family: sans-serif; margin: 1em 2em; } label { display: block; margin: .3em 0; } </style>
  <% if (doJump) { %><script>location.href = 'Default.aspx';</script><% } %>
</head>
<body>
  <h1><%= HttpUtility.HtmlEncode(CompanyName) %>: Translate(logonTitle)</h1>
  <p id="errorDetail" style="color: #b00"><%= HttpUtility.HtmlEncode(errorDetail) %></p>

  <!-- Step 1 asks which credential the user needs (reply "password", "otp" or "both");
       step 2 posts it. -->
  <form id="logonForm" method="post">
    <label>Translate(userName) <input id="logonUser" name="logonUser" /></label>
    <label id="rowPass" style="display:none"><span id="passLabel">Translate(password)</span> <input id="pass" type="password" /></label>
    <label id="rowOtp" style="display:none">Translate(otp) <input id="logonOTP" name="logonOTP" disabled /></label>
    <input type="hidden" id="logonPass" name="logonPass" disabled />
    <input type="hidden" id="lwtype" name="lwtype" disabled />
    <button>Translate(next)</button>
  </form>

  <h2>Contact details</h2>
  <form method="post">
    <label>Translate(firstName) <input name="txtUserFirstName" /></label>
    <label>Translate(lastName) <input name="txtUserLastName" /></label>
    <label>Translate(emailAddress) <input name="txtUserEmailAddress" /></label>
    <label>Translate(smartphoneNumber) <input name="txtUserPhoneNumber" /></label>
    <label>Translate(workPhoneNumber) <input name="txtUserWorkPhoneNumber" /></label>
    <button>Translate(submit)</button>
  </form>

  <script>
    var form = document.getElementById('logonForm');
    var lwtype = document.getElementById('lwtype');
    form.addEventListener('submit', function (ev) {
      if (lwtype.value) {
        // step 2: a plain form post; the password goes URL-encoded, as the page decodes it.
        var pass = document.getElementById('logonPass');
        pass.value = encodeURIComponent(document.getElementById('pass').value);
        pass.disabled = false;
        return;
      }
      ev.preventDefault();
      var x = new XMLHttpRequest();
      x.open('POST', location.pathname);
      x.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');
      x.onload = function () {
        var r;
        try { r = JSON.parse(x.responseText); } catch (e) { r = { Result: false, Message: x.responseText }; }
        if (!r.Result) { document.getElementById('errorDetail').textContent = r.Message; return; }
        lwtype.value = r.Message;
        lwtype.disabled = false;
        document.getElementById('rowPass').style.display = '';
        if (r.Message === 'otp') document.getElementById('passLabel').textContent = 'Translate(otp)';
        if (r.Message === 'both') {
          document.getElementById('rowOtp').style.display = '';
          document.getElementById('logonOTP').disabled = false;
        }
      };
      x.send('logonUser=' + encodeURIComponent(document.getElementById('logonUser').value));
    });
  </script>
</body>
</html>

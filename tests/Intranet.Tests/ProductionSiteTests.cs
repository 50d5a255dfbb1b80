/*
 * Drives the running production-mode site over HTTP through a Browser. It checks logon, the
 * contact-details form, the default page's flags, the manage, mail and login actions, and the
 * resulting directory contents. The tests share the site fixture through the "directory"
 * collection, so they run one at a time. The constructor puts back the KEK and the assignment of
 * token 200000000004, which other tests change.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace Intranet.Tests
{
    /// <summary>The site's flows over HTTP in production mode (web.config) over the directory stand-in.</summary>
    [Collection("directory")]
    public class ProductionSiteTests
    {
        private readonly ProductionSite site;
        /// <summary>
        /// Each test gets its own browser, which carries that test's logon into the following
        /// requests.
        /// </summary>
        private readonly Browser b;

        public ProductionSiteTests(ProductionSite site)
        {
            this.site = site;
            b = new Browser(site);
            // Reset before every test, because the error-page and manage tests alter the KEK and
            // this token's owner and disabled flag.
            Dir.Set(Dir.Config, "galtemexKEK", "1e86f7badaa4a86b691941fa0ef9968156247e667ce1bc6c");
            Dir.Set("cn=200000000004," + Dir.Hard, "galtemexAssignedUser", Dir.Alice, "galtemexDisabled", "FALSE");
        }

        /// <summary>
        /// Removes anything between '&lt;' and '&gt;', so "&lt;b&gt;x&lt;/b&gt;" becomes "x".
        /// </summary>
        private string Text(string page) => System.Text.RegularExpressions.Regex.Replace(page, "<[^>]*>", "");

        /// <summary>On a copy of its own, so that the other tests never meet its error pages.</summary>
        [Fact]
        public void NoKekAndDirectoryDown_ShowTheirErrorPages()
        {
            using (var own = new OwnSite()) ShowErrorPages(new Browser(own));
        }

        /// <summary>
        /// A second production-mode site on port 8070, separate from the shared fixture.
        /// </summary>
        private sealed class OwnSite : RunningSite { public OwnSite() : base("production", 8070) { } }

        private void ShowErrorPages(Browser b)
        {
            // The logon comes first so that the check after the error can show the session
            // survived it.
            Assert.Equal("", b.Logon("alice", "Alice-pass1"));
            long usn = long.Parse(Dir.Get(Dir.Config, "galtemexKEKUsn"));
            // Clearing the KEK together with a higher galtemexKEKUsn makes the site reload it and
            // find none; without the USN rise the change would not be picked up.
            Dir.Set(Dir.Config, "galtemexKEK", null, "galtemexKEKUsn", (usn + 1).ToString());
            var r = b.Get("Default.aspx");
            Assert.Equal(HttpStatusCode.InternalServerError, r.StatusCode);
            Assert.Contains("No key encryption key", r.Content.ReadAsStringAsync().Result);
            // Restoring the key needs yet another USN rise so that the site reloads it.
            Dir.Set(Dir.Config, "galtemexKEK", "1e86f7badaa4a86b691941fa0ef9968156247e667ce1bc6c", "galtemexKEKUsn", (usn + 2).ToString());
            System.Threading.Thread.Sleep(3000);
            Assert.Contains("<b id=\"userName\">Alice Andrews</b>", b.Page());  // the logon outlives the error page

            // Stopping the LDAP server with its script makes the next page show the connection
            // error; the finally restarts it even if an assertion fails, so later tests still have
            // a directory.
            Assert.Equal(0, site.Run("stop", "stubs/ldap/slapd.sh"));
            try
            {
                r = b.Get("Default.aspx");
                Assert.Equal(HttpStatusCode.InternalServerError, r.StatusCode);
                Assert.Contains("Cannot connect to the configuration server", r.Content.ReadAsStringAsync().Result);
            }
            finally { Assert.Equal(0, site.Run("start", "stubs/ldap/slapd.sh")); }
        }

        [Fact]
        public void DomainLogon_ChecksPasswordAndGroup_ThenDefaultShowsTheUser()
        {
            var r = b.Get("Default.aspx");
            // Without a logon, the default page answers 302 and points to the logon page.
            Assert.Equal(HttpStatusCode.Found, r.StatusCode);
            Assert.Equal("/logon.aspx", r.Headers.Location.OriginalString);

            // The account "alice" with another user's password counts as wrong credentials, while
            // "carol" has the right password but sits outside the allowed group.
            Assert.Equal("Incorrect user name or password.", b.Logon("alice", "Bob-pass1"));
            Assert.Equal("You are not a member of the group allowed to use this site.", b.Logon("carol", "Carol-pass1"));
            // A fresh Browser keeps this logon from replacing b's session.
            Assert.Equal("", new Browser(site).Logon("bob", "Bob-pass1"));  // through the nested group Helpdesk
            Assert.Equal("", b.Logon("alice", "Alice-pass1"));
            string page = b.Page();
            Assert.Contains("<b id=\"userName\">Alice Andrews</b>", page);
            Assert.Contains("<span id=\"userEmail\">alice@fabrikam.example</span>", page);
            Assert.Contains("<span id=\"userMobile\">+61 412 345 601</span>", page);
        }

        [Fact]
        public void ContactDetails_UpdateTheDirectory_AllFieldsRequired()
        {
            // A domain-qualified name with a backslash logs on just as the plain account name
            // does.
            Assert.Equal("", b.Logon("FABRIKAM\\dave", "Dave-pass1"));
            string[] fields = { "txtUserFirstName", "David", "txtUserLastName", "Dunne", "txtUserEmailAddress", "dave@fabrikam.example", "txtUserPhoneNumber", "0400 111 222", "txtUserWorkPhoneNumber", "02 9999 0000" };
            // Posting all five fields to the logon page saves them and answers with a script that
            // moves to Default.aspx; the directory entry then holds each value under its LDAP
            // attribute.
            Assert.Contains("location.href = 'Default.aspx'", b.Post("Logon.aspx", fields));
            const string dave = "cn=Dave Dunn,ou=Users,dc=fabrikam,dc=example";
            Assert.Equal(new[] { "David", "Dunne", "dave@fabrikam.example", "0400 111 222", "02 9999 0000" },
                new[] { "givenName", "sn", "mail", "mobile", "telephoneNumber" }.Select(a => Dir.Get(dave, a)));

            // Index 3 is the value of txtUserLastName, so emptying it must be refused and the
            // stored surname must stay unchanged.
            fields[3] = "";
            Assert.Contains("Please fill in every field.", b.Post("Logon.aspx", fields));
            Assert.Equal("Dunne", Dir.Get(dave, "sn"));
        }

        [Fact]
        public void Default_FlagsFromWebConfig_LicenceRefusesProvisioning()
        {
            Assert.Equal("", b.Logon("alice", "Alice-pass1"));
            string page = b.Page();
            // Each string is the tail of an input named textFlag plus the flag name, followed by
            // its value attribute of 0 or 1 as web.config sets it.
            foreach (var flag in new[] { "SoftAssignAvailable\" value=\"0", "Usingv5\" value=\"0", "HardAssignAvailable\" value=\"1", "EnableManagement\" value=\"1", "EnableReqHardToken\" value=\"1", "UsingOld\" value=\"1" })
                Assert.Contains("name=\"textFlag" + flag, page);
            // The licence in the directory allows no provisioning, so the page reports False and
            // shows the no-more-tokens notice.
            Assert.Contains("<span id=\"allowProvisioning\">False</span>", page);
            Assert.Contains("<p id=\"noMoreProvisioning\">No more tokens can be provisioned", page);
        }

        [Fact]
        public void ManageActions_ChangeTheUsersTokensInTheDirectory()
        {
            Assert.Equal("", b.Logon("alice", "Alice-pass1"));
            Assert.Contains("\\u0027id\\u0027:\\u0027200000000004\\u0027,\\u0027type\\u0027:\\u0027TOTP\\u0027,\\u0027isDisabled\\u0027:\\u0027False\\u0027,\\u0027user\\u0027:\\u0027alice\\u0027", b.Act("manage-get"));
            string dn = "cn=200000000004," + Dir.Hard;
            Assert.Equal("{\"Result\":true,\"Message\":\"The token is disabled.\"}", b.Act("manage-disable-200000000004"));
            Assert.Equal("TRUE", Dir.Get(dn, "galtemexDisabled"));
            Assert.Equal("{\"Result\":true,\"Message\":\"The token is enabled.\"}", b.Act("manage-enable-200000000004"));
            Assert.Equal("FALSE", Dir.Get(dn, "galtemexDisabled"));
            Assert.Equal("{\"Result\":true,\"Message\":\"The PIN is set.\"}", b.Act("manage-pin-200000000004 2468"));
            Assert.Equal("2468", Dir.Get(dn, "galtemexPin"));
            // Token 200000000001 is not one of this user's tokens, so disabling it fails.
            Assert.Equal("{\"Result\":false,\"Message\":\"The token could not be disabled.\"}", b.Act("manage-disable-200000000001"));
            // Unassigning removes the galtemexAssignedUser attribute entirely; the constructor
            // restores it for the next test.
            Assert.Equal("{\"Result\":true,\"Message\":\"The token is unassigned.\"}", b.Act("manage-unassign-200000000004"));
            Assert.Null(Dir.Get(dn, "galtemexAssignedUser"));
        }

        [Fact]
        public void HardTokenRequest_MailsTheUserAndTheHelpDesk()
        {
            Assert.Equal("", b.Logon("alice", "Alice-pass1"));
            // Listing the mail folder before and after isolates the two messages this request
            // adds; sorted by file name, the user's copy comes first.
            var before = Directory.GetFiles(site.MailDir).ToList();
            // The leading "s" of the reply marks success.
            Assert.Equal("sSuccessfully sent.", b.Act("mail", "shipName", "Alice", "shipAddr", "1 Road", "shipPhone", "123", "shipEmployee", "E77", "emailAddr", "alice@fabrikam.example"));
            var mails = Directory.GetFiles(site.MailDir).Except(before).OrderBy(f => f).Select(File.ReadAllText).ToList();
            Assert.Equal(2, mails.Count);
            Assert.Contains("To: alice@fabrikam.example", mails[0]);
            Assert.Contains("To: helpdesk@example.com", mails[1]);
            Assert.Contains("alice", mails[1]);
        }

        [Fact]
        public void LoginAction_RefusesWrongPassword_ElseAsksTheServiceForTheOtp()
        {
            Assert.Equal("", b.Logon("alice", "Alice-pass1"));
            // The form's own username and password are checked: "bob" with alice's password fails,
            // and so does a form with no username.
            Assert.Equal("{\"Result\":false,\"Message\":\"Invalid user name or password.\"}", b.Act("login", "username", "bob", "password", "Alice-pass1", "otp", "123456"));
            Assert.Equal("{\"Result\":false,\"Message\":\"Invalid user name or password.\"}", b.Act("login", "password", "Bob-pass1", "otp", "123456"));  // a check that fails
            // Right credentials go on to the OTP check of the server stand-in (or say it is unreachable).
            Assert.DoesNotContain("Invalid user name or password.", b.Act("login", "username", "FABRIKAM\\bob", "password", "Bob-pass1", "otp", "000000"));
        }
    }
}

/*
 * Checks that TestGlobalContext turns a dictionary of defaults keys into its availability flags
 * and into a TestRequestContext that carries the same user data. It also checks that an empty
 * dictionary leaves the tested flags off while provisioning stays allowed.
 */
using System.Collections.Generic;
using GalteMex.SoftTokens.Website.Intranet;
using Xunit;

namespace Intranet.Tests
{
    public class TestGlobalContextTests
    {
        [Fact]
        public void MapsDefaultsKeysToFlags_AndMakesARequestContextOfTheSameData()
        {
            var data = new Dictionary<string, object>
            {
                { "name", "Bob" }, { "username", "bob" }, { "mobile", "0400" }, { "email", "bob@example.com" },
                { "hard_assign", true }, { "soft_assign", false }, { "uses_pin", true }, { "back_home", false },
                { "sms_available", true }, { "email_available", false }, { "mobile_editable", true }, { "email_editable", false },
                { "using_v5", true }, { "using_old", false }, { "has_existing_tokens", true }, { "allow_provisioning", false },
            };
            var g = new TestGlobalContext(data);
            // The expected flags alternate true and false, as the values above do, so mixing up
            // any two neighbouring keys in the mapping would fail this comparison.
            Assert.Equal(new[] { true, false, true, false, true, false, true, false, true, false },
                new[] { g.hardAssignAvailable, g.softAssignAvailable, g.usesPIN, g.backHome, g.smsDeliveryAvailable,
                        g.emailDeliveryAvailable, g.mobileNumberEditable, g.emailEditable, g.v5ProvisioningAvailable, g.oldProvisioningAvailable });

            // Both arguments are null here, and the request context still gets all of its data
            // from the dictionary.
            var rc = Assert.IsType<TestRequestContext>(g.MakeRequestContext(null, null));
            Assert.Equal("Bob", rc.UserCommonName);
            Assert.Equal("bob", rc.UserAccountName);
            Assert.Equal("0400", rc.UserMobileNumber);
            Assert.Equal("bob@example.com", rc.UserEmailAddress);
            Assert.True(rc.HasExistingTokens);
            Assert.False(rc.AllowProvisioning);
        }

        [Fact]
        public void MissingKeysAreOff()
        {
            var g = new TestGlobalContext(new Dictionary<string, object>());
            Assert.False(g.hardAssignAvailable || g.softAssignAvailable || g.usesPIN || g.smsDeliveryAvailable || g.emailDeliveryAvailable || g.v5ProvisioningAvailable);
            // Unlike the flags, a missing allow_provisioning key yields true.
            Assert.True(g.MakeRequestContext(null, null).AllowProvisioning);
        }
    }
}

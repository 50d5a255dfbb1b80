/*
 * Runs Global.Start by reflection against a fresh application state, with settings overridden for
 * each test, and checks what Start stores under "global state" or what it throws. Each start gets
 * a valid API server and key, so the checks concern the remaining settings: delivery methods, test
 * mode, PIN flags and malformed values.
 */
using System;
using System.Web;
using GalteMex.SoftTokens.Intranet;
using GalteMex.SoftTokens.Website.Intranet;
using Xunit;

namespace Intranet.Tests
{
    public class GlobalStartTests
    {
        // Mono reads appSettings through the web configuration while an HttpContext is set, so none is;
        // a valid API server and key keep ApiConfig.Parse off its trace writes.
        public GlobalStartTests() { HttpContext.Current = null; }

        /// <summary>
        /// The disposable returned by Site.Settings limits the API server and key to this call; the
        /// settings a test opens around Start stay in force as well.
        /// </summary>
        private static void Start(HttpApplicationState app)
        {
            using (Site.Settings("API server", "a.example", "API key", "00112233445566778899aabbccddeeff"))
                Site.Call(typeof(Global), "Start", app);
        }

        // Neither e-mail nor SMS configured keeps the InvalidStateException; the next start
        // tries again and succeeds once a delivery method exists.
        [Fact]
        public void Start_WithoutEmailOrSms_ThrowsEachTime_UntilOneIsConfigured()
        {
            var app = Site.NewApplicationState();
            using (Site.Settings("external URL", "", "Email from address", "", "Enable SMS", "false"))
            {
                var e = Assert.Throws<InvalidStateException>(() => Start(app));
                Assert.Contains("both SMS and Email", e.Message);
                // Starting the same application state a second time throws again, and nothing has
                // been stored in between.
                Assert.Throws<InvalidStateException>(() => Start(app));
                Assert.Null(app["global state"]);
            }
            // Enabling SMS alone is enough for Start to succeed; e-mail stays unavailable because
            // its from address is still empty.
            using (Site.Settings("external URL", "", "Email from address", "", "Enable SMS", "true", "Authentication mode", "mixed"))
            {
                Start(app);
                var g = Assert.IsType<GlobalContext>(app["global state"]);
                Assert.False(g.emailDeliveryAvailable);
                Assert.True(g.smsDeliveryAvailable);
                Assert.Equal(AuthMode.Mixed, g.authMode);
            }
        }

        [Fact]
        public void Start_InTestMode_BuildsNoGlobalState()
        {
            var app = Site.NewApplicationState();
            // With "test" as the external URL, Start returns without storing any state.
            using (Site.Settings("external URL", "test"))
            {
                Start(app);
                Assert.Null(app["global state"]);
            }
        }

        [Fact]
        public void Start_RequirePinCountsOnlyWithPinEnabled()
        {
            var app = Site.NewApplicationState();
            // Require PIN is true here, but because Enable PIN is false, the stored requiresPIN
            // comes out false.
            using (Site.Settings("external URL", "", "Enable PIN", "false", "Require PIN", "true"))
            {
                Start(app);
                Assert.False(((GlobalContext)app["global state"]).requiresPIN);
            }
        }

        [Theory]
        [InlineData("Enable SMS", "yes", typeof(FormatException))]
        [InlineData("Token Max Pin Length", "40000", typeof(OverflowException))]
        [InlineData("Reset validity", "soon", typeof(FormatException))]
        public void Start_BadSetting_ThrowsWhatTheStartCatchDoesNotHandle(string key, string value, Type expected)
        {
            using (Site.Settings(key, value))
                Assert.Throws(expected, () => Start(Site.NewApplicationState()));
        }
    }
}

/*
 * Exercises the static Parse of the site's API configuration through reflection, checking what it
 * leaves in Valid, Servers, ClientKey and Timeout. xUnit builds a new instance for each test and
 * these fields are static, so the constructor clears the parsed flag and empties Servers each
 * time; without that, the first successful parse would decide every later test. The Parse helper
 * calls the target and then reads Valid, so each assertion on its result is really an assertion on
 * that static flag.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Intranet.Tests
{
    public class ApiConfigTests
    {
        private static readonly Type T = Site.Web.GetType("GalteMex.SoftTokens.Website.Intranet.ApiConfig", true);
        private const string Key = "00112233445566778899aabbccddeeff";

        public ApiConfigTests()
        {
            Site.FakeHttpContext();
            // Clearing parsed_s lets Parse run again; the first test shows that a second call
            // after a success changes nothing.
            Site.SetField(T, "parsed_s", false);
            T.GetProperty("Servers", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, new List<string>());
        }

        private static bool Parse(string address, string key, string timeout)
        {
            Site.Call(T, "Parse", address, key, timeout);
            return (bool)Site.Get(T, "Valid");
        }

        private static List<string> Servers => (List<string>)Site.Get(T, "Servers");

        [Fact]
        public void Parse_AcceptsServersKeyAndTimeout_ThenIgnoresLaterCalls()
        {
            // Spaces around each comma-separated server, around the upper-case hex key and around
            // the timeout are trimmed; the 32 hex digits give the 16 bytes checked next.
            Assert.True(Parse(" a.example , b.example ", " " + Key.ToUpper() + " ", " 15 "));
            Assert.Equal(new[] { "a.example", "b.example" }, Servers);
            Assert.Equal(new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x99, 0xaa, 0xbb, 0xcc, 0xdd, 0xee, 0xff }, (byte[])Site.Get(T, "ClientKey"));
            Assert.Equal(15, (int)Site.Get(T, "Timeout"));

            // A second call with other values still reports valid, but the first servers and
            // timeout stay.
            Assert.True(Parse("c.example", Key, "20"));
            Assert.Equal(new[] { "a.example", "b.example" }, Servers);
            Assert.Equal(15, (int)Site.Get(T, "Timeout"));
        }

        [Theory]
        [InlineData("", Key, "")]
        [InlineData("a.example", " ", "")]
        public void Parse_WithoutServerOrKey_StaysInvalidAndKeepsServers(string address, string key, string timeout)
        {
            Assert.False(Parse(address, key, timeout));
            Assert.Empty(Servers);
        }

        [Fact]
        public void Parse_EmptyServerEntry_ClearsTheList()
        {
            // One empty entry between two commas makes the parse invalid and leaves no servers at
            // all, not even the two good ones.
            Assert.False(Parse("a.example,,b.example", Key, ""));
            Assert.Empty(Servers);
        }

        [Theory]
        [InlineData("0011223344556677")]
        [InlineData("00112233445566778899aabbccddeefg")]
        public void Parse_BadKey_IsInvalidButServersAreReplaced(string key)
        {
            // Sixteen hex digits (8 bytes) or a non-hex 'g' fail the key, yet the server list has
            // already been replaced by then.
            Assert.False(Parse("a.example", key, ""));
            Assert.Equal(new[] { "a.example" }, Servers);
        }

        [Theory]
        [InlineData("1000", false)]
        [InlineData("-5", false)]
        [InlineData("abc", false)]
        [InlineData("0", false)]
        [InlineData("", true)]
        public void Parse_Timeout_TakesUpToThreeDigits(string timeout, bool valid)
        {
            // An empty timeout is accepted, while 0, negatives, text and four digits are rejected.
            Assert.Equal(valid, Parse("a.example", Key, timeout));
        }
    }
}

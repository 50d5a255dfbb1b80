/*
 * Calls BasePage's LocalizeItem by reflection and checks that it strips each empty Translate()
 * tag, even with spaces inside the parentheses, and returns other text unchanged.
 */
using System;
using GalteMex.SoftTokens.Website.Intranet;
using Xunit;

namespace Intranet.Tests
{
    public class BasePageTests
    {
        private static string Localize(string html) => (string)Site.Call(typeof(BasePage), "LocalizeItem", html);

        [Fact]
        public void LocalizeItem_RemovesBlankTagsEverywhereAndKeepsOtherText()
        {
            Site.FakeHttpContext();
            // Only the tag is removed, so the spaces on either side of it remain, leaving two
            // spaces between the letters.
            Assert.Equal("<p>a  b  c</p>", Localize("<p>a Translate() b Translate(  ) c</p>"));
            Assert.Equal("<b>x</b>", Localize("Translate()<b>x</b>Translate()"));
            Assert.Equal("no tags (here)", Localize("no tags (here)"));
        }
    }
}

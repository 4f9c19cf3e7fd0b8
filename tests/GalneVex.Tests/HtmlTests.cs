using System.Linq;
using GalneVex.Html;
using GalneVex.Html.HtmlAgilityPackAdaptor;
using HtmlAgilityPack;
using Xunit;

namespace GalneVex.Tests
{
    public class HtmlTests
    {
        /// <summary>
        /// The svg has its own title, and the form has no action. Title must read the page's title,
        /// and Action must be null.
        /// </summary>
        private static IHtmlDocument Document() => new AgilityHtmlDocumentBuilder().GetHtmlDocument(
            "<html><head><title>Network</title></head><body><svg><title>Logo</title></svg><form name=\"network\" method=\"post\">"
            + "<input type=\"checkbox\" name=\"ipv6\" id=\"ipv6\" checked=\"checked\"/><select name=\"speed\" id=\"speed\"><option value=\"auto\">auto</option></select>"
            + "<input type=\"radio\" name=\"duplex\" id=\"duplexOff\" value=\"off\" checked=\"checked\"/><input type=\"radio\" name=\"duplex\" id=\"duplexOn\" value=\"on\"/>"
            + "</form></body></html>");

        [Fact]
        public void PageFormAndSelectReadTheirOwnParts()
        {
            IHtmlDocument document = Document();
            Assert.Equal("Network", document.Title);
            IHtmlFormElement form = document.Forms.Single();
            Assert.Null(form.Action);
            // Each read of Forms may give a new wrapper. Wrappers over the same form must compare
            // equal and hash alike.
            Assert.True(form.Equals(document.Forms.Single()));
            Assert.Equal(form.GetHashCode(), document.Forms.Single().GetHashCode());
            Assert.Equal("select", ((HtmlNode)form.Item("speed")).Name);
            Assert.Equal("speed", document.GetElementById("speed").AsSelectElement.Name);
        }

        [Fact]
        public void RadioButtonsReadAndWriteOnlyTheirOwnGroup()
        {
            IHtmlDocument document = Document();
            // A radio button reads as the checked value of its group, "off", even when asked
            // through the unchecked button.
            Assert.Equal("off", document.GetValueByTag("duplexOn", true));
            // SetValue checks the button in the group whose value is "on". The value attribute of
            // duplexOff stays "off".
            document.GetElementById("duplexOff").SetValue("on");
            Assert.Equal("on", document.GetValueByTag("duplexOff", true));
            Assert.Equal("off", document.GetElementById("duplexOff").GetAttribute("value"));
            // A checked checkbox reads as "True".
            Assert.Equal("True", document.GetValueByTag("ipv6", true));
        }
    }
}

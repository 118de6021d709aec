using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SemanticSearch.Tests
{
    /// <summary>The web parts on a site collection at the root, in a farm without refiners.</summary>
    public class RootSiteTests : IClassFixture<RootSiteHostFixture>
    {
        private readonly HostFixture mHost;

        public RootSiteTests(RootSiteHostFixture host)
        {
            mHost = host;
        }

        private static string JsonUrl(string html, string part)
        {
            return (string)JObject.Parse(HttpUtility.HtmlDecode(Regex.Match(html, "id=\"" + part + "_ctl00_jsonData\"[^>]*value=\"([^\"]*)\"").Groups[1].Value))["URL"];
        }

        [Fact]
        public void DefaultUrlTemplatesStartAtTheRootsSearchPage()
        {
            string html = mHost.Page("k=dog");
            Assert.Equal("/_layouts/OSSSearchResults.aspx?k={{$searchTerm}}", JsonUrl(html, "MatchingTerms"));
            Assert.Equal("/_layouts/OSSSearchResults.aspx?k={{$termLabel}}", JsonUrl(html, "RelatedTerms"));
            Assert.Equal("/_layouts/OSSSearchResults.aspx?k={{$searchTerm}}", Regex.Match(html, "id=\"TermSuggester_ctl00_grasp_term_suggest_url_template\"[^>]*value=\"([^\"]*)\"").Groups[1].Value);
        }

        [Fact]
        public void StaticTermTreeWithATermSetButNoRefinerShowsNoTree()
        {
            string html = mHost.Post("StaticTermTree", new Dictionary<string, string> { { "group", "b0000000-0000-0000-0000-0000000000a1" }, { "mTermSet", "b0000000-0000-0000-0000-0000000000b1" } });
            Assert.DoesNotContain("grasp_static_tree_outer", html);
        }
    }

    /// <summary>The tool panes in a farm without any term store.</summary>
    public class NoTermStoreTests : IClassFixture<NoTermStoreHostFixture>
    {
        private readonly HostFixture mHost;

        public NoTermStoreTests(NoTermStoreHostFixture host)
        {
            mHost = host;
        }

        [Fact]
        public void ToolPanesSayThatThereIsNoTermStore()
        {
            Assert.Contains("No termstore available!", mHost.Page("edit=MatchingTerms"));
            Assert.Contains("No termstore available!", mHost.Page("edit=RelatedTerms"));
        }
    }
}

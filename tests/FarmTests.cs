/*
 * Checks the web parts against two other farm data files, each run by its own host through a class
 * fixture: one whose site collection sits at the root and has no refiners, and one with no term
 * store at all. Each test fetches or posts the search page through the fixture and checks the
 * rendered HTML.
 */
using System.Collections.Generic;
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

        [Fact]
        public void DefaultUrlTemplatesStartAtTheRootsSearchPage()
        {
            string html = mHost.Page("k=dog");
            // At the root the default templates start at the bare search page, with no site path
            // in front of it.
            Assert.Equal("/_layouts/OSSSearchResults.aspx?k={{$searchTerm}}", (string)WebPartTests.JsonData(html, "MatchingTerms")["URL"]);
            Assert.Equal("/_layouts/OSSSearchResults.aspx?k={{$termLabel}}", (string)WebPartTests.JsonData(html, "RelatedTerms")["URL"]);
            Assert.Equal("/_layouts/OSSSearchResults.aspx?k={{$searchTerm}}", WebPartTests.Hidden(html, "grasp_term_suggest_url_template"));
        }

        [Fact]
        public void StaticTermTreeWithATermSetButNoRefinerShowsNoTree()
        {
            // A term set is chosen and OK is posted, yet with no refiner in this farm the outer
            // tree element is still not rendered.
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
            // Both tool panes are opened by the edit query and must show the same message.
            Assert.Contains("No termstore available!", mHost.Page("edit=MatchingTerms"));
            Assert.Contains("No termstore available!", mHost.Page("edit=RelatedTerms"));
        }
    }
}

/*
 * Checks the web parts on the host's search page against the default farm, which all classes in
 * the "host" collection share. It checks the JSON settings each part hands to its script, the
 * hidden fields and attributes it renders, the order of script includes, and how each tool pane
 * lists term stores and saves settings. Static helpers pull values out of the HTML by regular
 * expression. JsonData and Hidden are also used by the other farm tests. Each test reads the page
 * before a change, posts the tool pane through the fixture, and then reads the page again.
 */
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SemanticSearch.Tests
{
    /// <summary>The web parts on the host's search page: what they hand their scripts, and their tool parts.</summary>
    [Collection("host")]
    public class WebPartTests
    {
        /// <summary>
        /// Term store, group, term set and term ids from the default farm, used both as form values
        /// and as expected output.
        /// </summary>
        private const string StoreA = "a0000000-0000-0000-0000-000000000001", Science = "a0000000-0000-0000-0000-0000000000a1";
        private const string Animals = "a0000000-0000-0000-0000-0000000000b1", Mammal = "a0000000-0000-0000-0000-0000000000c1";
        private readonly HostFixture mHost;

        public WebPartTests(HostFixture host)
        {
            mHost = host;
        }

        internal static JObject JsonData(string html, string part)
        {
            // The settings are a JSON string HTML-encoded into the value of the hidden field whose
            // id is the part name followed by "_ctl00_jsonData".
            return JObject.Parse(HttpUtility.HtmlDecode(Regex.Match(html, "id=\"" + part + "_ctl00_jsonData\"[^>]*value=\"([^\"]*)\"").Groups[1].Value));
        }

        internal static string Hidden(string html, string name)
        {
            // Unlike JsonData and Attribute, the value is returned without HTML decoding.
            return Regex.Match(html, "id=\"TermSuggester_ctl00_" + name + "\"[^>]*value=\"([^\"]*)\"").Groups[1].Value;
        }

        private static string Attribute(string html, string name)
        {
            // Returns the decoded value of the first attribute with that name anywhere on the
            // page, so a later element's attribute of the same name is never seen.
            return HttpUtility.HtmlDecode(Regex.Match(html, "\\s" + name + "\\s*=\\s*\"([^\"]*)\"").Groups[1].Value);
        }

        [Fact]
        public void PageCarriesTheLanguageConstantsAndBindsEachScriptToItsJQuery()
        {
            string html = mHost.Page("k=dog");
            Assert.Contains("sems_group : \"Gruppe\"", html);
            // The language constants are expected in German, as the farm's page is served.
            Assert.Contains("sems_parent_terms : \"Übergeordnete Begriffe\"", html);

            int jquery = html.IndexOf("Scripts/jquery-2.1.1.min.js"), noConflict = html.IndexOf("jQuery.noConflict(true)");
            int set = html.IndexOf("window.jquery_matchingterms = window.SEMS_JQUERY"), script = html.IndexOf("Scripts/matchingterms_webpart.js");
            int unset = html.IndexOf("window.jQuery = window.SEMS_SAVED_JQUERY[0]", script);
            // The chain requires each marker after the one before. jquery > 0 also fails when the
            // include is missing, since IndexOf gives -1. The restore of window.jQuery is searched
            // for only after the part's script, so the copy of jQuery taken with noConflict is
            // bound before that script loads and the saved one is put back after it.
            Assert.True(jquery > 0 && jquery < noConflict && noConflict < set && set < script && script < unset);
            Assert.Contains("href=\"http://127.0.0.1:8080/sites/test/_layouts/15/SemanticSearch/Css/matchingterms_webpart.css\"", html);
            // Every script include on the page must also be served by the host with status OK.
            foreach (Match include in Regex.Matches(html, "<script src=\"([^\"]+)\""))
                Assert.Equal(HttpStatusCode.OK, mHost.Status(HttpUtility.HtmlDecode(include.Groups[1].Value)));
        }

        [Fact]
        public void ToolPartListsTheFarmsTermStoresGroupsAndTermSets()
        {
            // Posted without OK, so the pane comes back with the chosen group marked selected and
            // its term sets listed.
            string pane = mHost.Post("RelatedTerms", new Dictionary<string, string> { { "group", Science } }, false);
            Assert.Contains(">Store A</option>", pane);
            Assert.Contains(">Store B</option>", pane);
            Assert.Contains("value=\"" + Science + "\" selected=\"true\">Science</option>", pane);
            Assert.Contains(">Animals</option>", pane);
            Assert.Contains(">Things</option>", pane);
            Assert.Contains("__doPostBack", pane);

            // Choosing the other store refills the group list from that store alone, so groups of
            // the first store disappear.
            string storeB = mHost.Post("MatchingTerms", new Dictionary<string, string> { { "Termstore", "Store B" } }, false);
            Assert.Contains("value=\"Store B\" selected=\"true\">Store B</option>", storeB);
            Assert.Contains(">Colors</option>", storeB);
            Assert.DoesNotContain(">Science</option>", storeB);
        }

        [Fact]
        public void MatchingTermsHandsItsSettingsToItsScript()
        {
            JObject before = JsonData(mHost.Page("k=dog"), "MatchingTerms");
            Assert.Equal("Store A", (string)before["termstore"]);
            Assert.Equal("/sites/test/_layouts/OSSSearchResults.aspx?k={{$searchTerm}}", (string)before["URL"]);
            Assert.True((bool)before["ShowOnlyUsedTerms"]);

            // Posting null for ShowOnlyUsedTerms unchecks it, so the script's settings turn it
            // from true to false.
            JObject after = JsonData(mHost.Post("MatchingTerms", new Dictionary<string, string> { { "ResultLimit", "5" }, { "ShowOnlyUsedTerms", null }, { "ShowInputField", "on" } }), "MatchingTerms");
            Assert.Equal(5, (int)after["ResultLimit"]);
            Assert.False((bool)after["ShowOnlyUsedTerms"]);
            Assert.True((bool)after["ShowInputField"]);
        }

        [Fact]
        public void RelatedTermsHandsItsSettingsToItsScript()
        {
            Assert.Equal("/sites/test/_layouts/OSSSearchResults.aspx?k={{$termLabel}}", (string)JsonData(mHost.Page("k=dog"), "RelatedTerms")["URL"]);
            string html = mHost.Post("RelatedTerms", new Dictionary<string, string> { { "URL", "/find?q={{$termLabel}}" }, { "ResultLimit", "many" } });
            Assert.Equal("/find?q={{$termLabel}}", (string)JsonData(html, "RelatedTerms")["URL"]);
            // The non-numeric limit "many" is not kept; the script gets 20 instead.
            Assert.Equal(20, (int)JsonData(html, "RelatedTerms")["ResultLimit"]);
        }

        [Fact]
        public void TermSuggesterPutsTheConfiguredTermsIdIntoItsField()
        {
            // The term is given by its name, "Mammal", yet the hidden field must carry that term's
            // id.
            string html = mHost.Post("TermSuggester", new Dictionary<string, string> { { "termstore", StoreA }, { "group", Science }, { "termset", Animals }, { "term", "Mammal" }, { "resultlimit", "7" } });
            Assert.Equal(StoreA, Hidden(html, "grasp_term_suggest_termstore"));
            Assert.Equal(Animals, Hidden(html, "grasp_term_suggest_termset"));
            Assert.Equal(Mammal, Hidden(html, "grasp_term_suggest_term"));
            Assert.Equal("7", Hidden(html, "grasp_term_suggest_limit"));
        }

        [Fact]
        public void TreeRefinerRendersItsRefinersAndSettings()
        {
            string before = mHost.Page("k=dog");
            Assert.Equal("owstaxIdAnimal=DEFAULT|owstaxIdPlayThing=MULTISELECT|owstaxIdColor=DEFAULT", Attribute(before, "refinersUsed"));
            Assert.Equal("owstaxIdAnimal=Animal|owstaxIdPlayThing=Thing|owstaxIdColor=Color", Attribute(before, "refinerLabelsUsed"));

            string after = mHost.Post("TreeRefiner", new Dictionary<string, string>
            {
                { "mTermstoreId", StoreA }, { "mExtraQueryConstraint", "{searchboxquery} {User.Name} {Site}" }, { "mResultLimit", "90000" }, { "mExpandTree", null }
            });
            Assert.Equal(StoreA, Attribute(after, "termstoreId"));
            // User and site placeholders are replaced on the page, while the search box
            // placeholder is left for the script.
            Assert.Equal("{searchboxquery} Test User http://127.0.0.1:8080/sites/test", Attribute(after, "extraQueryConstraints"));
            // The posted 90000 comes out capped at 50000.
            Assert.Equal("50000", Attribute(after, "numOfResults"));
            Assert.Equal("False", Attribute(after, "expandtree"));
        }

        [Fact]
        public void StaticTermTreeShowsTheRefinersTermSetsOrTheConfiguredOne()
        {
            string before = mHost.Page("k=dog");
            // Before any term set is configured, one tree is rendered for each refiner's term set,
            // each with its own term set id and store ids.
            Assert.Contains("termsets=\"" + Animals + "\"", before);
            Assert.Contains("termsets=\"a0000000-0000-0000-0000-0000000000b2\"", before);
            Assert.Contains("<div class=\"grasp_static_tree_propertyname\">Thing</div>", before);
            Assert.Matches("termsets=\"a0000000-0000-0000-0000-0000000000b4\"\\s+termstores=\"a0000000-0000-0000-0000-000000000002\"", before);

            string after = mHost.Post("StaticTermTree", new Dictionary<string, string> { { "group", Science }, { "mTermSet", Animals }, { "mHideTerms", "on" }, { "mResultSource", "src" } });
            // Once a term set is chosen, exactly one tree is rendered, bound to the first
            // refiner's managed property.
            Assert.Single(Regex.Matches(after, "termsets=\""));
            Assert.Equal(Animals, Attribute(after, "termsets"));
            Assert.Equal("owstaxIdAnimal", Attribute(after, "property"));
            Assert.Equal("True", Attribute(after, "hideTerms"));
            // The result source is read from the script text inside the tree's markup, not from an
            // element attribute.
            Assert.Equal("src", Regex.Match(after, "grasp_static_tree .*?resultsource = \"([^\"]*)\"", RegexOptions.Singleline).Groups[1].Value);
        }

        [Fact]
        public void QueryFacetsKeepsFacetsWhenSetTo()
        {
            Assert.Contains("keepFacets=\"False\"", mHost.Page("k=dog"));
            // Checking mKeepFacets turns the default of False into True.
            Assert.Contains("keepFacets=\"True\"", mHost.Post("QueryFacets", new Dictionary<string, string> { { "mKeepFacets", "on" } }));
        }
    }
}

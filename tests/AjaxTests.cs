/*
 * Posts to the web methods of the AJAX page on the host shared by the "host" test collection, and
 * checks their JSON or HTML answers against the farm data that host was started with. Each call
 * goes through HostFixture.Call with a method name and an anonymous object of its parameters. The
 * fixed GUIDs name terms, term sets, groups and a term store of that farm, so the expected counts,
 * labels and orders hold only for its terms and documents. Arrays compared with Assert.Equal fix
 * the order of results, not only which results appear.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SemanticSearch.Tests
{
    /// <summary>The web methods of SemanticSearchAjax, posted to on the running host with the tests' farm.</summary>
    [Collection("host")]
    public class AjaxTests
    {
        /// <summary>
        /// StoreA is passed as a term store, Science and Other as groups, Animals and Things as
        /// term sets, and the rest as terms; RedDog lies in the term set Colors.
        /// </summary>
        private const string StoreA = "a0000000-0000-0000-0000-000000000001", Science = "a0000000-0000-0000-0000-0000000000a1", Other = "a0000000-0000-0000-0000-0000000000a2";
        private const string Animals = "a0000000-0000-0000-0000-0000000000b1", Things = "a0000000-0000-0000-0000-0000000000b2";
        private const string Mammal = "a0000000-0000-0000-0000-0000000000c1", Dog = "a0000000-0000-0000-0000-0000000000c2", Cat = "a0000000-0000-0000-0000-0000000000c3";
        private const string Leash = "a0000000-0000-0000-0000-0000000000c5", Toy = "a0000000-0000-0000-0000-0000000000c6", DogHouse = "a0000000-0000-0000-0000-0000000000c7";
        private const string RedDog = "a0000000-0000-0000-0000-0000000000c9";
        private static readonly string Empty = Guid.Empty.ToString();
        private readonly HostFixture mHost;

        /// <summary>
        /// xUnit hands every class of the "host" collection the same HostFixture instance, so all
        /// these tests run against one host.
        /// </summary>
        public AjaxTests(HostFixture host)
        {
            mHost = host;
        }

        /// <summary>
        /// Keeps the TermGUID of each term getMatchingTerms answers, in answer order, so callers
        /// compare order as well as membership.
        /// </summary>
        private string[] MatchingIds(string text, string store, string group, string termSet, string term, int limit, bool onlyUsed)
        {
            return JArray.Parse(mHost.Call("getMatchingTerms", new { text, termStoreId = store, groupId = group, termsetId = termSet, termId = term, limit, showOnlyUsedTerms = onlyUsed }))
                .Select(x => (string)x["TermGUID"]).ToArray();
        }

        private static string Fragment(string property, params string[] tokens)
        {
            // Gives "#Default=" followed by the URL-escaped JSON
            // {"k":"dog","r":[{"n":property,"t":tokens,"o":"and"}]}: the query dog with one
            // refinement on the property, its tokens joined by "and".
            return "#Default=" + Uri.EscapeDataString(new JObject { ["k"] = "dog", ["r"] = new JArray(new JObject { ["n"] = property, ["t"] = new JArray(tokens), ["o"] = "and" }) }.ToString());
        }

        [Fact]
        public void SearchForTermLinksTheUsedMatchingTermsAndSynonymsThroughTheUrlTemplate()
        {
            // The template's placeholders are filled per term. The expected href shows the
            // template's & HTML-encoded as &amp;, and an empty u= for Leash, which has no URI.
            string html = mHost.Call("searchForTerm", new { searchTerm = "dog", Termstore = "Store A", Group = Empty, TermSet = Empty, Term = "",
                URL = "/r?k={{$searchTerm}}&l={{$termLabel}}&g={{$termGUID}}&u={{$termURI}}", ResultLimit = 10, ShowOnlyUsedTerms = true });

            Assert.Contains("href=\"/r?k=dog&amp;l=Dog&amp;g=" + Dog + "&amp;u=http://example.org/dog\" termStoreName=\"Store A\" termId=\"" + Dog + "\"", html);
            Assert.Contains("<span class=\"grasp_matchingterms_highlight\">Dog</span></a>", html);
            Assert.Contains("<a class=\"altlabel\" href=\"/r?k=dog&amp;l=Dog lead&amp;g=" + Leash + "&amp;u=\"><span class=\"grasp_matchingterms_highlight\">Dog</span> lead</a>", html);
            // With ShowOnlyUsedTerms, DogHouse is left out although it matches dog, just as the
            // used-only getMatchingTerms calls drop it.
            Assert.DoesNotContain(DogHouse, html);
            // A search text of only white space answers an empty string.
            Assert.Equal("", mHost.Call("searchForTerm", new { searchTerm = " ", Termstore = "Store A", Group = Empty, TermSet = Empty, Term = "", URL = "", ResultLimit = 10, ShowOnlyUsedTerms = true }));
        }

        [Fact]
        public void MatchingTermsComeFromTheChosenContainer()
        {
            // Each further id narrows the container. The whole store gives Dog, Leash and
            // DogHouse; group Other gives DogHouse; term set Things gives Leash; term Mammal gives
            // Dog.
            Assert.Equal(new[] { Dog, Leash, DogHouse }, MatchingIds("dog", StoreA, Empty, Empty, Empty, 10, false));
            Assert.Equal(new[] { DogHouse }, MatchingIds("dog", StoreA, Other, Empty, Empty, 10, false));
            Assert.Equal(new[] { Leash }, MatchingIds("dog", StoreA, Science, Things, Empty, 10, false));
            Assert.Equal(new[] { Dog }, MatchingIds("dog", StoreA, Science, Animals, Mammal, 10, false));
            // A term store id that is no GUID still answers the same three terms as StoreA.
            Assert.Equal(new[] { Dog, Leash, DogHouse }, MatchingIds("dog", "unknown store", Empty, Empty, Empty, 10, false));
        }

        [Fact]
        public void MatchingTermsKeepToTheLimitBeforeUnusedTermsAreLeftOut()
        {
            // "a hound" matches Dog through its synonym Hound, and AltLabels holds only that
            // matching label.
            JArray hound = JArray.Parse(mHost.Call("getMatchingTerms", new { text = "a hound", termStoreId = StoreA, groupId = Empty, termsetId = Empty, termId = Empty, limit = 5, showOnlyUsedTerms = false }));
            Assert.Equal("Dog", (string)hound.Single()["PreferredLabel"]);
            Assert.Equal(new[] { "Hound" }, hound.Single()["AltLabels"].Select(x => (string)x));

            // Limit 1 keeps the first of the three store-wide matches, Dog.
            Assert.Equal(new[] { Dog }, MatchingIds("dog", StoreA, Empty, Empty, Empty, 1, false));
            // Used-only keeps Dog and Leash of the three. In group Other its one match, DogHouse,
            // is dropped, leaving nothing.
            Assert.Equal(new[] { Dog, Leash }, MatchingIds("dog", StoreA, Empty, Empty, Empty, 10, true));
            Assert.Empty(MatchingIds("dog house", StoreA, Other, Empty, Empty, 10, true));
        }

        [Fact]
        public void RelatedTermsOfMatchingTermsOfATermAndOfSearchResults()
        {
            // Expects Leash, with its synonym "Dog lead" linked and the matching word highlighted.
            string related = mHost.Call("searchRelatedForTerms", new { substring = "dog", Termstore = "Store A", Group = Empty, TermSet = Empty, Term = "", URL = "/r?k={{$termLabel}}", ResultLimit = 10 });
            Assert.Contains("<a class=\"preflabel\" href=\"/r?k=Leash\" termStoreName=\"Store A\" termId=\"" + Leash + "\" termuri=\"\">Leash</a>( <a class=\"altlabel\" href=\"/r?k=Dog lead\"><span class=\"grasp_relatedterms_highlight\">Dog</span> lead</a> )", related);
            // Splitting at <li> and skipping the text before the first one counts the list items:
            // exactly one.
            Assert.Single(related.Split(new[] { "<li>" }, StringSplitOptions.None).Skip(1));

            // By GUID, Cat's related terms include Toy.
            string byGuid = mHost.Call("searchRelatedForTermsByGUID", new { termGuid = Cat, Termstore = "Store A", URL = "/r?k={{$termLabel}}" });
            Assert.Contains("<a class=\"preflabel\" href=\"/r?k=Toy\" termStoreName=\"Store A\" termId=\"" + Toy + "\" termuri=\"\">Toy</a>", byGuid);

            // By search results, the text caring yields Toy and not Leash. ResultLimit is posted
            // as a string here.
            string byResults = mHost.Call("searchRelatedForTermsBySearchResults", new { searchstring = "caring", Termstore = "Store A", URL = "/r?k={{$termLabel}}", ResultLimit = "10" });
            Assert.Contains("termId=\"" + Toy + "\"", byResults);
            Assert.DoesNotContain(Leash, byResults);
        }

        [Fact]
        public void TermNamesForSuggestionsAndForIds()
        {
            // Below the term Mammal, substring o matches only Dog. The answer is compared as
            // compact JSON, so key order and the termName "Dog; Mammal" must match exactly.
            JArray belowMammal = JArray.Parse(mHost.Call("getTermNames", new { termStoreId = StoreA, groupId = Science, termSetId = Animals, term = "Mammal", substring = "o" }));
            Assert.Equal("[{\"termName\":\"Dog; Mammal\",\"termLabel\":\"Dog\"}]", belowMammal.ToString(Newtonsoft.Json.Formatting.None));

            // With no term given, the whole term set is searched. Substring a gives Mammal, then
            // Cat; Dog has no a and is absent.
            JArray wholeSet = JArray.Parse(mHost.Call("getTermNames", new { termStoreId = StoreA, groupId = Science, termSetId = Animals, term = "", substring = "a" }));
            Assert.Equal(new[] { "Mammal", "Cat" }, wholeSet.Select(x => (string)x["termLabel"]));

            // termIds is one comma-separated string. The answer is an object keyed by id and
            // covers a term of Colors beside Dog.
            JObject names = JObject.Parse(mHost.Call("getTermNamesByIds", new { termIds = Dog + "," + RedDog }));
            Assert.Equal("Dog", (string)names[Dog]);
            Assert.Equal("Red dog", (string)names[RedDog]);
        }

        [Fact]
        public void TermTooltipFromAnyTermStore()
        {
            // The tooltip carries Cat's term set, group and description, the labels of both its
            // parents Mammal and Toy, and its other label Kitty.
            JObject tooltip = JObject.Parse(mHost.Call("getTermTooltip", new { termStoreName = "Store A", termId = Cat }));
            Assert.Equal("Animals", (string)tooltip["termSetName"]);
            Assert.Equal("Science", (string)tooltip["groupName"]);
            Assert.Equal("A small cat.", (string)tooltip["description"]);
            Assert.Equal(new[] { "Mammal", "Toy" }, tooltip["parentLabels"].Select(x => (string)x));
            Assert.Equal(new[] { "Kitty" }, tooltip["otherLabels"].Select(x => (string)x));

            // An unknown store name still finds RedDog in Colors, while an unknown term id answers
            // an empty string.
            Assert.Equal("Colors", (string)JObject.Parse(mHost.Call("getTermTooltip", new { termStoreName = "no such store", termId = RedDog }))["termSetName"]);
            Assert.Equal("", mHost.Call("getTermTooltip", new { termStoreName = "Store A", termId = Guid.NewGuid().ToString() }));
        }

        [Fact]
        public void MistakesAnswerTheErrorJson()
        {
            // An unknown term store id in getFacetTree and a non-GUID id in getTermNamesByIds both
            // answer a JSON object with status error; only the first is checked for its message.
            JObject unknownStore = JObject.Parse(mHost.Call("getFacetTree", new { termStoreId = Guid.NewGuid().ToString(), termIds = Dog }));
            Assert.Equal("error", (string)unknownStore["status"]);
            Assert.Equal("Fehler in Anfrage.", (string)unknownStore["message"]);

            JObject badId = JObject.Parse(mHost.Call("getTermNamesByIds", new { termIds = "not a guid" }));
            Assert.Equal("error", (string)badId["status"]);
        }

        [Fact]
        public void FacetTreeHtmlCountsTheQueryResultsPerRefiner()
        {
            // refinersUsed pairs each managed property with a SelectionType name, and
            // refinerLabelsUsed pairs it with a label, both separated by |. Animal's label is left
            // empty.
            string html = mHost.Call("getHTMLFacetTree", new
            {
                searchstring = "dog", useDefaultConfiguration = "true", numOfResults = "200", accuracyIndex = "0",
                refinersUsed = "owstaxIdAnimal=DEFAULT|owstaxIdPlayThing=MULTISELECT", webpartWidth = "", refinerLabelsUsed = "owstaxIdAnimal=|owstaxIdPlayThing=Toys",
                extraQueryConstraints = "{searchboxquery}", showSelectedFacets = "False", locationInternalName = "LocalSearchIndex", searchProxyId = "", termstoreId = StoreA, expandTree = "True"
            });
            // Reads the node data as the JSON between the first "> followed by { and the first
            // </span>. For <span x="">{"a":1}</span>, IndexOf finds ">{ and adding 2 lands on the
            // {. This holds only while no other </span> comes before that JSON.
            int start = html.IndexOf("\">{") + 2;
            JObject nodes = JObject.Parse(html.Substring(start, html.IndexOf("</span>") - start));
            // Dog is counted in two results, ids 1 and 2, and Mammal in one. The PlayThing refiner
            // lists Leash and Toy, in that order.
            Assert.Equal(2, (int)nodes["owstaxIdAnimal"][Dog]["Count"]);
            Assert.Equal(new[] { "1", "2" }, nodes["owstaxIdAnimal"][Dog]["DocumentIDs"].Select(x => (string)x));
            Assert.Equal(1, (int)nodes["owstaxIdAnimal"][Mammal]["Count"]);
            Assert.Equal(new[] { Leash, Toy }, ((JObject)nodes["owstaxIdPlayThing"]).Properties().Select(x => x.Name));
            // With its label empty, the refiner is titled Animal, the property name without
            // owstaxId; the given label Toys is shown as is.
            Assert.Contains(">Animal</a>", html);
            Assert.Contains(">Toys</a>", html);
            // Only the MULTISELECT refiner gets an apply link; the DEFAULT one has none.
            Assert.DoesNotContain("grasp_term_tree_view_apply_owstaxIdAnimal", html);
            Assert.Contains("<a id=\"grasp_term_tree_view_apply_owstaxIdPlayThing\">Anwenden</a>", html);
        }

        [Fact]
        public void FacetTreeHtmlKeepsQuotesAndAmpersandsOfItsParametersAsText()
        {
            // The label text has a quote and an ampersand. It must come back unchanged from the
            // HTML-decoded refinerLabelsUsed attribute, both with no search proxy id and with an
            // unknown one.
            const string labels = "owstaxIdAnimal=Cats & \"Dogs\"|owstaxIdPlayThing=";
            foreach (string proxy in new[] { "", Guid.NewGuid().ToString() })
            {
                string html = mHost.Call("getHTMLFacetTree", new
                {
                    searchstring = "dog", useDefaultConfiguration = "true", numOfResults = "200", accuracyIndex = "0", refinersUsed = "owstaxIdAnimal=DEFAULT",
                    webpartWidth = "", refinerLabelsUsed = labels, extraQueryConstraints = "{searchboxquery}", showSelectedFacets = "False",
                    locationInternalName = "LocalSearchIndex", searchProxyId = proxy, termstoreId = StoreA, expandTree = "True"
                });
                Assert.Equal(labels, HttpUtility.HtmlDecode(Regex.Match(html, "refinerLabelsUsed=\"([^\"]*)\"").Groups[1].Value));
                // Only without a proxy id is the label also checked as link text, where it appears
                // HTML-encoded.
                if (proxy == "")
                    Assert.Contains(">Cats &amp; &quot;Dogs&quot;</a>", html);
            }
        }

        [Fact]
        public void FacetTreeAndStaticTreeHangTermsBelowTheirParents()
        {
            // Cat is given twice, yet their shared parent Mammal is the single root. It holds Cat
            // and Dog once each, in the order first given.
            JObject facetTree = JObject.Parse(mHost.Call("getFacetTree", new { termStoreId = StoreA, termIds = Cat + "," + Dog + "," + Cat }));
            JToken root = facetTree["children"].Single();
            Assert.Equal(Mammal, (string)root["termGuid"]);
            Assert.Equal(new[] { "Cat", "Dog" }, root["children"].Select(x => (string)x["title"]));

            // The static tree of Animals has Mammal as its only top node, with Dog and then Cat
            // below.
            JObject staticTree = JObject.Parse(mHost.Call("getStaticTree", new { termStoreId = StoreA, termSetId = Animals }));
            Assert.Equal("Mammal", (string)staticTree["children"].Single()["title"]);
            Assert.Equal(new[] { Dog, Cat }, staticTree["children"].Single()["children"].Select(x => (string)x["termGuid"]));
        }

        private JArray RefinerCounts(string fragment, bool aggregate)
        {
            // Counts of owstaxIdAnimal terms in the results for dog, narrowed by the fragment's
            // refinements. aggregate asks for counts taken along the hierarchy.
            return JArray.Parse(mHost.Call("getTermFrequenciesRefinerQuery", new
            {
                searchtext = "dog", fragmentURL = fragment, numOfResults = "200", propertyId = "owstaxIdAnimal",
                resultSourceId = "8413cd39-2156-4e00-b54d-11efd9abdb89", extraQueryConstraints = "{searchboxquery}", aggregateResultCount = aggregate
            }));
        }

        private static int Frequency(JArray counts, string id)
        {
            // Gives 0 when the id is absent, as SingleOrDefault does for int, so an absent term
            // and a zero count look alike; two entries for one id would throw.
            return counts.Where(x => (string)x["id"] == id).Select(x => (int)x["frequency"]).SingleOrDefault();
        }

        [Fact]
        public void TermFrequenciesAggregateAlongTheHierarchyAndFollowTheFragment()
        {
            JArray plain = RefinerCounts("", false);
            Assert.Equal(2, Frequency(plain, Dog));
            Assert.Equal(1, Frequency(plain, Mammal));
            // Aggregated, Mammal rises from its own 1 to 3, taking in terms below it such as Dog
            // with 2.
            Assert.Equal(3, Frequency(RefinerCounts("", true), Mammal));

            // Refining on Leash in owstaxIdPlayThing keeps one of Dog's two results and none of
            // Mammal's.
            JArray refined = RefinerCounts(Fragment("owstaxIdPlayThing", "\"GP0|#" + Leash + "\""), false);
            Assert.Equal(1, Frequency(refined, Dog));
            Assert.Equal(0, Frequency(refined, Mammal));

            // Builds the token as ǂǂ followed by the lowercase hex of the UTF-8 bytes of "GP0|#"
            // and the Toy id. getTermFrequencies must read it like the quoted form, leaving only
            // Dog, in result 2.
            string hex = string.Concat(Encoding.UTF8.GetBytes("GP0|#" + Toy).Select(b => b.ToString("x2")));
            JArray fromSharePointToken = JArray.Parse(mHost.Call("getTermFrequencies", new
            {
                searchtext = "dog", fragmentURL = Fragment("owstaxIdPlayThing", "\"ǂǂ" + hex + "\""), numOfResults = "200", propertyId = "owstaxIdAnimal",
                resultSource = "LocalSearchIndex", extraQueryConstraints = "{searchboxquery}"
            }));
            Assert.Equal(Dog, (string)fromSharePointToken.Single()["id"]);
            Assert.Equal(new[] { "2" }, fromSharePointToken.Single()["docid"].Select(x => (string)x));
        }
    }
}

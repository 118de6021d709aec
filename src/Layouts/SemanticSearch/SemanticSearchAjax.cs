/*
 * Answers the semantic-search page's AJAX calls with static [WebMethod] members that read
 * SharePoint managed-metadata term stores and run SharePoint search queries, returning JSON
 * strings or HTML fragments. No state is kept between calls: each method builds its own
 * TaxonomySession from SPContext.Current.Site and picks a term store by id or name. Term searches
 * go through GraspTermStore, and their results are rendered as HTML by printMatchingTerms, or by
 * printRelatedTerms with printTerm. Search calls page through results 500 items at a time, and
 * RefinementResult merges the returned XmlDocuments into facet counts. Each web method catches
 * every exception and returns a JSON object with status, a localized message and error_summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Services;
using Grasp.ServiceLibrary.Tools;
using Grasp.ServiceLibrary.Data;

using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.Search.Query;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Taxonomy;

using System.Xml;
using System.IO;
using Newtonsoft.Json;

using System.Security;

using Group = Microsoft.SharePoint.Taxonomy.Group;
using Label = Microsoft.SharePoint.Taxonomy.Label;

namespace SemanticSearch.Layouts
{
    public partial class SemanticSearchAjax : LayoutsPageBase
    {
        /// <summary>
        /// Does no work on load; the page exists only to host the static web methods below, which
        /// do not depend on any page state.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            
            
        }

        /// <summary>
        /// Returns a JSON array of MatchingTerm objects for the text typed by the user. The search
        /// scope is the narrowest one whose id is not the empty GUID: term below a term set, then
        /// term set, then group, then the whole term store. The result count and the hiding of
        /// unused terms are left to GraspTermStore.GetTermsAndSynonyms.
        /// </summary>
        [WebMethod]
        public static string getMatchingTerms(
              string text
            , string termStoreId
            , string groupId
            , string termsetId
            , string termId
            , int limit
            , bool showOnlyUsedTerms
        )
        {
            try
            {
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                // The term store is matched by comparing Guid.ToString() with the given text. That
                // form is lowercase with hyphens, so an id written in uppercase or wrapped in
                // braces does not match and falls through to the first store below.
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));

                if (termStore == null)
                {
                    // When no store matches, the first term store of the session is used instead
                    // of failing, so a stale or empty termStoreId still yields results.
                    termStore = session.TermStores[0];
                }

                List<MatchingTerm> results = new List<MatchingTerm>();

                // The "no selection" marker is compared as text with Guid.Empty.ToString(), i.e.
                // "00000000-0000-0000-0000-000000000000". Only that exact string selects the whole
                // term store.
                if (groupId == Guid.Empty.ToString())
                {
                    // search in whole termstore
                    results = GraspTermStore.GetTermsAndSynonyms(termStore, text, limit, new SpecialCharsTokenizer(), showOnlyUsedTerms);
                }
                else
                {
                    // A group id without a term set searches that group. The group is found by
                    // exact id string, and the lookup yields null when the id is not in this
                    // store.
                    if (termsetId == Guid.Empty.ToString())
                    {
                        // search only in selected group
                        Group group = termStore.Groups.FirstOrDefault(x => x.Id.ToString() == groupId);
                        // Passes the group found above, which is null when no group matched; what
                        // happens then is up to GetTermsAndSynonyms.
                        results = GraspTermStore.GetTermsAndSynonyms(group, text, limit, new SpecialCharsTokenizer(), showOnlyUsedTerms);

                    }
                    else
                    {                        
                        // search in selected termset or below selected term
                        if (termId == Guid.Empty.ToString())
                        {                            
                            // Here termsetId must parse as a GUID. A malformed value makes the
                            // Guid constructor throw FormatException, which ends in the JSON error
                            // response rather than an empty list.
                            results = GraspTermStore.GetTermsAndSynonyms(termStore.GetTermSet(new Guid(termsetId)), text, limit, new SpecialCharsTokenizer(), showOnlyUsedTerms);
                        }
                        else
                        {
                            // search below selected term
                            results = GraspTermStore.GetTermsAndSynonyms(termStore.GetTerm(new Guid(termId)), text, limit, new SpecialCharsTokenizer(), showOnlyUsedTerms);

                        }
                    }
                }


                // Newtonsoft's JsonSerializer writes the list into a StringWriter, so the response
                // is a JSON array. An empty scope gives "[]".
                StringWriter sw = new StringWriter();
                JsonSerializer serializer = new JsonSerializer();
                serializer.Serialize(sw, results);

                return sw.ToString();
            }
            catch (Exception ex)
            {
                // Every web method shares this error shape: status "error", the localized text
                // from the SemanticSearchJSResources resource file in the web's language, and the
                // raw exception message. Callers that expect HTML or an array still receive this
                // JSON object, so the client must check the status field.
                String error = SPUtility.GetLocalizedString("$Resources:sems_ajax_error", "SemanticSearchJSResources", SPContext.Current.Web.Language);
                Logger.error("SemanticSearchAjax [getMatchingTerms] Message: " + ex.Message);
                return JsonConvert.SerializeObject(new
                {
                    status = "error",
                    message = error,
                    error_summary = ex.Message
                });
            }
        }


        /// <summary>
        /// Builds the tooltip data for one term as JSON: term set name, group name, description,
        /// the default labels of its ancestors, and its non-default labels. An unknown term returns
        /// an empty string instead of JSON.
        /// </summary>
        [WebMethod]
        public static string getTermTooltip(string termStoreName, string termId)
        {
            try
            {
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                // termStoreName may hold either the store name or its id, so both are tried
                // against each store.
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Name.Equals(termStoreName) || x.Id.ToString().Equals(termStoreName));
                Term term = null;
                if (termStore == null)
                {
                    // try to get term from any termstore
                    foreach (TermStore ts in session.TermStores)
                    {
                        // Without a matching store, every store is asked for the term in turn. The
                        // first one that has it wins, and termStore is switched to that term's own
                        // store so that the parent lookups below query the right store.
                        term = ts.GetTerm(new Guid(termId));
                        if (term != null)
                        {
                            termStore = term.TermStore;
                            break;
                        }
                    }                   
                }
                else
                {
                    // A termId that is not a valid GUID throws here, or inside the loop above, and
                    // the caller receives the JSON error object.
                    term = termStore.GetTerm(new Guid(termId));
                }

                // term is not available
                if (term == null)
                {
                    // An empty string, not JSON, signals that the term does not exist in any
                    // searched store.
                    return "";
                }

                // get all labels
                List<string> allLabels = new List<string>();
                // The direct parent's default label comes first. First throws if that parent has
                // no label flagged IsDefaultForLanguage, which ends in the error response.
                if (term.Parent != null)
                    allLabels.Add(term.Parent.Labels.First(x => x.IsDefaultForLanguage).Value);

                // get all parent labels
                string[] parents = TermTools.getParentGUIDs(term);
                // Each GUID returned by TermTools.getParentGUIDs is resolved in the same store.
                // Ids that no longer resolve are skipped, so allLabels can be shorter than
                // parents. Each resolved term must have a default label or First throws.
                foreach (string parent in parents)
                {
                    Term parentTerm = termStore.GetTerm(new Guid(parent));
                    if (parentTerm == null)
                        continue;

                    allLabels.Add(parentTerm.Labels.First(x => x.IsDefaultForLanguage).Value);
                }

                // get non-language specific labels
                List<string> customLabels = new List<string>();
                // customLabels collects every label of the term that is not the default for its
                // language, in the order the Labels collection gives them.
                customLabels.AddRange(term.Labels.Where(x => x.IsDefaultForLanguage == false).Select(x => x.Value));

                // compose term tooltip information
                TermTooltipData tooltipData = new TermTooltipData(
                      term.TermSet.Name
                    , term.TermSet.Group.Name
                    , term.GetDescription()
                    , allLabels
                    , customLabels
                );

                // The TermTooltipData instance is serialized as one JSON object.
                StringWriter sw = new StringWriter();
                JsonSerializer serializer = new JsonSerializer();
                serializer.Serialize(sw, tooltipData);

                return sw.ToString();
            }
            catch (Exception ex)
            {
                String error = SPUtility.GetLocalizedString("$Resources:sems_ajax_error", "SemanticSearchJSResources", SPContext.Current.Web.Language);
                Logger.error("SemanticSearchAjax [getTermTooltip] Message: " + ex.Message);
                return JsonConvert.SerializeObject(new
                {
                    status = "error",
                    message = error,
                    error_summary = ex.Message
                });
            }
        }


        /// <summary>
        /// Builds a dynatree JSON tree that contains each given term and its ancestors up to the
        /// root. The tree hangs below a term-store node, and the terms are given as a
        /// comma-separated list of GUIDs.
        /// </summary>
        [WebMethod]
        public static string getFacetTree(string termStoreId, string termIds)
        {
            try
            {
               
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

                // Unlike getMatchingTerms, there is no fallback store here. An unmatched id
                // throws, and the client gets the JSON error object.
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));
                if (termStore == null)
                {
                    throw new Exception("Unable to get termstore. User selected termstore ID: " + termStoreId + ".");
                }
                else
                {
                    Logger.log("SemanticSearchAjax [getFacetTree] Message: termstoreId " + termStoreId + ".");
                }

                // termCache maps the id string to each distinct term that could be resolved. Its
                // values drive the tree construction below.
                Dictionary<string, Term> termCache = new Dictionary<string, Term>();
                //fill cache with all main terms from refinement results
                string[] terms = termIds.Split(',');
                // Distinct removes only exactly repeated strings. For "a,b,a" two lookups are
                // done, not three.
                terms = terms.Distinct().ToArray<string>();
                foreach (string oneTerm in terms)
                {
                    // getTerm turns a malformed GUID or a failed lookup into null, so bad entries
                    // in termIds are dropped silently instead of failing the whole call.
                    Term term = getTerm(termStore, oneTerm);
                    if (term != null)
                    {
                        // term.Id.ToString() is the lowercase hyphenated form, so the cache key
                        // can differ in spelling from the entry that was passed in.
                        termCache.Add(term.Id.ToString(), term);
                    }
                }

                List<Grasp.ServiceLibrary.Data.Dynatree.TreeNode> result = new List<Grasp.ServiceLibrary.Data.Dynatree.TreeNode>();

                // The invisible root of the returned tree is a TermstoreTreeNode carrying the term
                // store's id. Only its children come from the terms.
                Grasp.ServiceLibrary.Data.Dynatree.TermstoreTreeNode root = new Grasp.ServiceLibrary.Data.Dynatree.TermstoreTreeNode(termStore.Id);
                Dictionary<string, Grasp.ServiceLibrary.Data.Dynatree.TreeNode> nodeCache = new Dictionary<string, Grasp.ServiceLibrary.Data.Dynatree.TreeNode>();

                foreach (Term term in termCache.Values)
                {
                    // Each requested term becomes a leaf: not a folder and not lazy, so the client
                    // needs no further requests to show it.
                    Grasp.ServiceLibrary.Data.Dynatree.TermTreeNode node = new Grasp.ServiceLibrary.Data.Dynatree.TermTreeNode(term.Id);
                    node.AddClass = "";

                    try
                    {
                        // The title uses the default label for the current regional locale id. An
                        // empty label, or an ArgumentOutOfRangeException for an unsupported
                        // locale, falls back to the term's Name.
                        String tmp = term.GetDefaultLabel((int)SPContext.Current.RegionalSettings.LocaleId);

                        if(String.IsNullOrEmpty(tmp))
                        {
                            node.title = term.Name;
                        }
                        else
                        {
                            node.title = tmp;
                        }
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        node.title = term.Name;
                    }
                    // The node key is the term's Name, not its id, so two requested terms with the
                    // same name get the same key.
                    node.key = term.Name;
                    node.isFolder = false;
                    node.isLazy = false;

                    // nodeCache is shared by all iterations and handed to createParentsUpToRoot,
                    // so nodes built for one term are visible when the next term's ancestors are
                    // built.
                    if (!nodeCache.ContainsKey(term.Id.ToString()))
                        nodeCache.Add(term.Id.ToString(), node);

                    //now create all parents up to the root element
                    List<Grasp.ServiceLibrary.Data.Dynatree.TreeNode> parents = Grasp.ServiceLibrary.Data.Dynatree.TreeNodeTools.createParentsUpToRoot(termStore, term, node, null, nodeCache, false, false, false, false, false, (int)SPContext.Current.RegionalSettings.LocaleId);
                    // createParentsUpToRoot returns nodes that are merged into result. Contains
                    // keeps an entry from being added twice, so terms that share an ancestor do
                    // not produce repeated top-level entries.
                    foreach (Grasp.ServiceLibrary.Data.Dynatree.TreeNode parent in parents)
                    {
                        if (!result.Contains(parent))
                        {
                            result.Add(parent);
                        }
                    }
                }


                // The order of children follows the order of termCache.Values and of each returned
                // parents list.
                root.children = result.ToArray<Grasp.ServiceLibrary.Data.Dynatree.TreeNode>();

                return JsonConvert.SerializeObject(root);
            }
            catch (Exception ex)
            {
                String error = SPUtility.GetLocalizedString("$Resources:sems_ajax_error", "SemanticSearchJSResources", SPContext.Current.Web.Language);
                Logger.error("SemanticSearchAjax [getFacetTree] Message: " + ex.Message + " (" + ex.ToString() + ").");
                return JsonConvert.SerializeObject(new
                {
                    status = "error",
                    message = error,
                    error_summary = ex.Message
                });
            }
        }

        /// <summary>
        /// Returns the full hierarchy of one term set as dynatree JSON. Titles use the current
        /// user's first client language.
        /// </summary>
        [WebMethod]
        public static string getStaticTree(string termStoreId, string termSetId)
        {
            try
            {
                Logger.log("SemanticSearchAjax [getStaticTree] Message: launched...");
                //get active language
                Microsoft.SharePoint.SPLanguageCollection langCollection = SPContext.Current.Web.CurrentUser.LanguageSettings.ClientLanguages;
                // The first entry of the user's ClientLanguages is treated as the active language.
                // With none, -1 is used, which matches no label's LCID, so the titles below fall
                // back to each term's Name.
                int currentLanguageLCID = langCollection.Count > 0 ? langCollection[0].LCID : -1;

                // basic configuration
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                // The id must match a store exactly. When it does not, the call ends with the
                // exception below and the client receives the JSON error object.
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));
                if (termStore == null)
                {
                    //switch to default termstore
                    termStore = session.TermStores[0];
                    throw new Exception("Unable to get termstore. User selected termstore ID: " + termStoreId + ".");
                }
                else
                {
                    Logger.log("SemanticSearchAjax [getStaticTree] Message: termstoreId " + termStoreId + ".");
                }

                //get termset
                TermSet termset = termStore.GetTermSet(new System.Guid(termSetId));

                //setup the root node
                List<Grasp.ServiceLibrary.Data.Dynatree.TreeNode> result = new List<Grasp.ServiceLibrary.Data.Dynatree.TreeNode>();                
                // The root is a TermTreeNode built from the term store's id. The term set's terms
                // are attached to it as its children.
                Grasp.ServiceLibrary.Data.Dynatree.TermTreeNode root = new Grasp.ServiceLibrary.Data.Dynatree.TermTreeNode(termStore.Id);

                //termset does not exist; return empty node
                if (termset == null)
                {
                    // A term set id that parses but does not exist yields a root with an empty
                    // children array rather than an error. A termSetId that is not a GUID throws
                    // in the Guid constructor and ends in the error response.
                    root.children = result.ToArray<Grasp.ServiceLibrary.Data.Dynatree.TreeNode>();
                    return JsonConvert.SerializeObject(root);
                }

                // Fills root in place. Serialization happens only after the whole hierarchy has
                // been attached.
                getStaticTree_(termset, root, currentLanguageLCID);
                

                return JsonConvert.SerializeObject(root);

            }
            catch (Exception ex)
            {
                String error = SPUtility.GetLocalizedString("$Resources:sems_ajax_error", "SemanticSearchJSResources", SPContext.Current.Web.Language);
                Logger.error("SemanticSearchAjax [getStaticTree] Message: " + ex.Message);
                return JsonConvert.SerializeObject(new
                {
                    status = "error",
                    message = error,
                    error_summary = ex.Message
                });
            }
        }

        /// <summary>
        /// Recursively scan the TermSet TermTree and create TermTreeNodes for dynatree.
        /// The results are added to "node".
        /// </summary>
        /// <param name="term"></param>
        /// <param name="node"></param>
        /// <param name="lcid"></param>
        private static void getStaticTree_(TermSetItem term, Grasp.ServiceLibrary.Data.Dynatree.TermTreeNode node, int lcid)
        {
            // Walks depth-first. Each child of a term set or term becomes a node, so the output
            // keeps the term order of the Terms collection at every level.
            foreach (Term one in term.Terms)
            {
                
                Grasp.ServiceLibrary.Data.Dynatree.TermTreeNode oneNode = new Grasp.ServiceLibrary.Data.Dynatree.TermTreeNode(one.Id);
                // The child is attached before its own fields and children are filled. This works
                // because the recursion mutates the same node object that is already in the
                // parent.
                node.appendChild(oneNode);

                oneNode.AddClass = "";
                //use LCID only to determine labels
                Microsoft.SharePoint.Taxonomy.Label label = one.Labels.FirstOrDefault(x => x.Language == lcid);
                // Only a label whose Language equals lcid is used. There is no fallback to other
                // languages, only to the term's Name.
                oneNode.title = (label != null) ? label.Value : one.Name;
                oneNode.key = one.Name;
                oneNode.isLazy = false;

                // Recursion happens only when the term has children, so leaves get no children
                // assigned by this method.
                if (one.Terms.Count > 0)
                {
                    getStaticTree_(one, oneNode, lcid);
                }
            }
        }

        /// <summary>
        /// Returns JSON term frequencies taken from the refinement table of a KeywordQuery. The
        /// query is the constraint template plus the facets already selected in the fragment URL.
        /// Each entry is an object with id, frequency and an empty docid.
        /// </summary>
        [WebMethod]
        public static string getTermFrequenciesRefinerQuery(string searchtext, string fragmentURL, string numOfResults, string propertyId, string resultSourceId, string extraQueryConstraints, bool aggregateResultCount)
        {
            try
            {
                
                List<Facet> selectedRefiners = new List<Facet>();

                //parse the facets selected in the current fragment URL
                if (fragmentURL != "")
                {
                    // The selected facets come from the JSON in the fragment URL. An empty
                    // fragment leaves the list empty, so only the search text and the constraints
                    // form the query.
                    selectedRefiners = JSONQueryParser.parseJSON(fragmentURL);
                }


                //prepare references to searchservice
                int numOfResultsInt = int.Parse(numOfResults);
                // numOfResults is parsed with int.Parse, so non-numeric text throws into the error
                // response. Values above 50000 are capped, e.g. 70000 becomes 50000.
                numOfResultsInt = (numOfResultsInt > 50000) ? 50000 : numOfResultsInt;  
                SearchQueryAndSiteSettingsServiceProxy searchQueryAndSiteSettingsProxy = SPFarm.Local.ServiceProxies.GetValue<SearchQueryAndSiteSettingsServiceProxy>();
                // The first search application proxy registered with the farm's search proxy is
                // used. There is no way to pick a specific one here.
                SearchServiceApplicationProxy searchServiceApplicationProxy = (SearchServiceApplicationProxy)searchQueryAndSiteSettingsProxy.ApplicationProxies.FirstOrDefault();
                
                if (searchServiceApplicationProxy == null)
                    throw new Exception("Unable to get the SearchServiceApplicationProxy.");

                //set up search query
                KeywordQuery query = new KeywordQuery(searchServiceApplicationProxy);
                query.RowLimit = numOfResultsInt;
                query.StartRow = 0;
                query.EnablePhonetic = true;
                query.EnableStemming = true;
                try
                {
                    // resultSourceId must be a GUID. A failure is rethrown with the offending
                    // value in the message, which then reaches error_summary.
                    query.SourceId = new Guid(resultSourceId);
                }
                catch (Exception ex)
                {
                    throw new Exception("Unable to parse the given ResultSource ID (" + resultSourceId + ", original error: " + ex.Message + ". Please check your configuration.");
                }

                string queryText = extraQueryConstraints;
                // The {searchboxquery} placeholder in the constraint template is replaced by the
                // user's text, ignoring case. E.g. "{SearchBoxQuery} path:x" with "car" becomes
                // "car path:x".
                queryText = queryText.Replace("{searchboxquery}", searchtext, StringComparison.OrdinalIgnoreCase);

                // The serialized facets are appended after a space. With none, the query just
                // gains a trailing space.
                queryText = queryText + " " + string.Join(" ", selectedRefiners.Select(x => x.serialize()).ToArray());
                query.QueryText = queryText;

                //get refinements for the given managed property
                query.Refiners = propertyId + "(filter=1000/0/*)";

                System.Diagnostics.Debug.WriteLine("Suche:");
                System.Diagnostics.Debug.WriteLine("  queryText:" + query.QueryText);

                //execute query
                SearchExecutor searchExecutor = new SearchExecutor();
                ResultTableCollection resultTableCollection = searchExecutor.ExecuteQuery(query);
                // Only tables of type RefinementResults are read. Search result rows themselves
                // are ignored.
                IEnumerable<ResultTable> refinementResults = resultTableCollection.Filter("TableType", KnownTableTypes.RefinementResults);


                Dictionary<string, int> result = new Dictionary<string, int>();
                foreach (ResultTable rt in refinementResults)
                {
                    System.Data.DataTable dt = rt.Table;
                    String value;
                    String guid;
                    int count;
                    int current;
                    foreach (System.Data.DataRow row in dt.Rows)
                    {                        
                        value = row["RefinementValue"].ToString();
                        if (aggregateResultCount)
                        {
                            // In aggregate mode, refinement values containing either "GP0" or
                            // "GPP" are counted. The key is everything after the first five
                            // characters of the value.
                            if (value.IndexOf("GP0") != -1 || value.IndexOf("GPP") != -1)
                            {
                                guid = value.Substring(5);
                                count = int.Parse(row["RefinementCount"].ToString());
                                if (result.TryGetValue(guid, out current))
                                {
                                    // Counts for the same key are summed. E.g. a "GP0" row with
                                    // count 3 and a "GPP" row with count 2 that share their text
                                    // after the fifth character give one entry with 5. Remove
                                    // followed by Add replaces the stored total.
                                    int newValue = current + count;
                                    result.Remove(guid);
                                    result.Add(guid, newValue);
                                }
                                else
                                {
                                    result.Add(guid, count);
                                }
                            }
                        }
                        else
                        {
                            // Without aggregation only "GP0" values are counted. Dictionary.Add
                            // throws if the same key appears twice, and that exception ends in the
                            // JSON error response.
                            if (value.IndexOf("GP0") != -1)
                            {
                                guid = value.Substring(5);
                                count = int.Parse(row["RefinementCount"].ToString());

                                result.Add(guid, count);
                            }
                        }
                    }

                    //create output
                    List<Object> jsonResults = new List<Object>();
                    // Output objects carry an empty docid. Only getTermFrequencies fills in
                    // document ids.
                    foreach (string oneKey in result.Keys)
                    {
                        jsonResults.Add(new
                        {
                            id = oneKey,
                            frequency = result[oneKey],
                            docid = ""
                        });
                    }

                    //only process the first one
                    return JsonConvert.SerializeObject(jsonResults.ToArray());
                }
                // Only the first refinement table is turned into output, because the loop returns
                // inside its first pass. When the query returns no refinement table at all, null
                // is returned.
                return null;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("exception:" + ex.Message);
                String error = SPUtility.GetLocalizedString("$Resources:sems_ajax_error", "SemanticSearchJSResources", SPContext.Current.Web.Language);
                Logger.error("SemanticSearchAjax [getTermFrequencies] Message: " + ex.Message);
                return JsonConvert.SerializeObject(new
                {
                    status = "error",
                    message = error,
                    error_summary = ex.Message
                });                
            }

        }
        

        /// <summary>
        /// Returns JSON term frequencies plus document ids for one managed property. It runs a
        /// paged search through QueryManager and merges the pages with RefinementResult.
        /// </summary>
        [WebMethod]
        public static string getTermFrequencies(string searchtext, string fragmentURL, string numOfResults, string propertyId, string resultSource, string extraQueryConstraints)
        {
            try
            {            
                List<Facet> selectedRefiners = new List<Facet>();
                         
                //parse the facets selected in the current fragment URL
                if (fragmentURL != "")
                {
                    selectedRefiners = JSONQueryParser.parseJSON(fragmentURL);
                }

                // Same cap as elsewhere: at most 50000 results are requested, and non-numeric
                // input throws.
                int limitResults = int.Parse(numOfResults);
                limitResults = (limitResults > 50000) ? 50000 : limitResults;
                // Search item positions start at 1, so the first page begins at item 1.
                int startRow = 1;                

                //find SearchServiceApplicationProxy
                SearchQueryAndSiteSettingsServiceProxy searchQueryAndSiteSettingsProxy = SPFarm.Local.ServiceProxies.GetValue<SearchQueryAndSiteSettingsServiceProxy>();
                SearchServiceApplicationProxy searchServiceApplicationProxy = (SearchServiceApplicationProxy)searchQueryAndSiteSettingsProxy.ApplicationProxies.FirstOrDefault();
                

                if (searchServiceApplicationProxy == null)
                {
                    // Without a search proxy the method returns an empty string, not JSON.
                    return "";
                }

                List<XmlDocument> returnResults = new List<XmlDocument>();

                //Wir möchten alle Ergebnisse. Da man aber nur 500 Ergebnisse pro Seite anfragen kann, 
                //muss man mehrere Seiten anfragen.
                //http://social.msdn.microsoft.com/Forums/en-US/7ee2a2d3-b7ca-471e-8979-78185a5353bf/getting-more-than-500-results-in-queryresults?forum=sharepointsearch
                bool hasMoreResults;
                do
                {

                    // A new QueryManager and LocationList are built for every page, so each
                    // request carries only the current StartItem.
                    QueryManager queryManager = new QueryManager();
                    LocationList locations = new LocationList();

                    Location location = new Location(resultSource, searchServiceApplicationProxy);
                    //alle results
                    location.TotalResults = limitResults;
                    //500 results per anfrage -> es müssen meherere anfragen gestartet werden, wenn man alle results will
                    location.ItemsPerPage = 500;
                    // StartItem advances by the number of results returned on the previous page.
                    location.StartItem = startRow;
                    location.EnablePhonetic = true;
                    location.EnableStemming = true;
                    location.RequestedProperties = new System.Collections.Specialized.StringCollection();

                    // Only the requested property is fetched. RefinementResult reads its values
                    // from the returned XML.
                    location.RequestedProperties.Add(propertyId);

                    locations.Add(location);

                    // The selected facets are serialized and joined with spaces, then appended to
                    // the user query after the constraint template.
                    string queryText = string.Join(" ", selectedRefiners.Select(x => x.serialize()).ToArray());
                    
                    //pass query parameters such as site scopes
                    string userquery = extraQueryConstraints;
                    userquery = userquery.Replace("{searchboxquery}", searchtext, StringComparison.OrdinalIgnoreCase);

                    queryManager.UserQuery = userquery + " " + queryText;


                    System.Diagnostics.Debug.WriteLine("Suche:");
                    System.Diagnostics.Debug.WriteLine("  userquery:" + userquery + " query:" + queryText);
                    
                    queryManager.Add(locations);
                    queryManager.IsTriggered(locations);

                    // Each page's XmlDocument is kept, so that RefinementResult can count over all
                    // pages together.
                    XmlDocument returnResult = queryManager.GetResults();

                    returnResults.Add(returnResult);

                    // Worked case: with limit 1200 and 500 items per page, startRow goes 1, 501,
                    // 1001. A last page of 200 gives 1201, which stops the loop. A page with zero
                    // results also stops it.
                    startRow += location.ReturnedResults;
                    hasMoreResults = location.ReturnedResults > 0 && startRow < limitResults;

                } while (hasMoreResults);

                // RefinementResult receives every page at once, so the frequencies cover all
                // fetched results and not only the last page.
                RefinementResult refinementResult = new RefinementResult(returnResults);
                // The lookup by propertyId throws KeyNotFoundException when getFacetTerms returns
                // no entry for it, and that becomes the error response.
                Dictionary<string, Dictionary<string, FacetNode>> refinementList = refinementResult.getFacetTerms(new TaxonomySession(SPContext.Current.Site), new string[] { propertyId });

                //only keep suggestions for the requested property
                Dictionary<string, FacetNode> nodes = refinementList[propertyId];

                //create output
                List<Object> jsonResults = new List<Object>();

                System.Diagnostics.Debug.WriteLine("Result:");

                // One output object per facet key, with its Count as frequency and the DocumentIDs
                // gathered by RefinementResult as docid.
                foreach(string oneKey in nodes.Keys) {
                    jsonResults.Add(new
                    {
                        id = oneKey,
                        frequency = nodes[oneKey].Count,
                        docid = nodes[oneKey].DocumentIDs
                    });

                    System.Diagnostics.Debug.WriteLine("  GUID:"+oneKey+ " freq:" + nodes[oneKey].Count + " docids:" + nodes[oneKey].printDocumentIDs);
                }

                return JsonConvert.SerializeObject(jsonResults.ToArray());
                
            }
            catch (Exception ex)
            {                
                System.Diagnostics.Debug.WriteLine("exception:" + ex.Message);
                String error = SPUtility.GetLocalizedString("$Resources:sems_ajax_error", "SemanticSearchJSResources", SPContext.Current.Web.Language);
                Logger.error("SemanticSearchAjax [getTermFrequencies] Message: " + ex.Message);
                return JsonConvert.SerializeObject(new
                {
                    status = "error",
                    message = error,
                    error_summary = ex.Message
                });            
            }
        }

        /// <summary>
        /// Returns JSON suggestions for a substring. The scope narrows from the whole store, to a
        /// group, to one term set, and to the subtrees of a named term.
        /// </summary>
        [WebMethod]
        public static string getTermNames(string termStoreId, string groupId, string termSetId, string term, string substring)
        {
            try
            {                
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));

                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }

                // A group id that matches nothing is not an error: the whole term store is
                // searched instead.
                Group group = termStore.Groups.FirstOrDefault(x => x.Id.ToString() == groupId);
                List<Term> terms = new List<Term>();

                if (group != null)
                {
                    TermSet termSet = group.TermSets.FirstOrDefault(x => x.Id.ToString() == termSetId);
                    if (termSet != null)
                    {
                        // With no start term, the whole term set is searched using the store's
                        // default language. The arguments true and 20 are handed to
                        // GraspTermStore.GetTerms unchanged.
                        if (term == "")
                        {
                            List<Term> searchResults = GraspTermStore.GetTerms(termSet, substring, (uint)termStore.DefaultLanguage, true, 20);
                            terms.AddRange(searchResults);
                        }
                        else
                        {
                            // The start term is found by label text, not by id. When several terms
                            // share that label, the first returned by GetTerms is used.
                            Term startTerm = termSet.GetTerms(term, false).FirstOrDefault();

                            // Find the root terms of all subtrees of the start term
                            List<Term> parents = getMultipleRootNodes_(termStore, startTerm);


                            // Results from each subtree are concatenated without removing repeats,
                            // so a term found in two subtrees appears twice.
                            foreach (Term parent in parents) {
                                // Search each tree for relevant terms
                                terms.AddRange(GraspTermStore.GetTerms(parent, substring, (uint)termStore.DefaultLanguage, true, 20));
                            }
                        }
                    }
                    else
                    {
                        // An unknown term set id within a known group searches every term set of
                        // that group and concatenates the results.
                        foreach (TermSet oneTermSet in group.TermSets)
                        {
                            List<Term> searchResults = GraspTermStore.GetTerms(oneTermSet, substring, (uint)termStore.DefaultLanguage, true, 20);
                            terms.AddRange(searchResults);
                        }
                    }
                }
                else
                {
                    List<Term> searchResults = GraspTermStore.GetTerms(termStore, substring, (uint)termStore.DefaultLanguage, true, 20);
                    terms.AddRange(searchResults);
                }

                // Each entry shows the term name with its parent's name appended after "; " when
                // it has a parent, e.g. "Berlin; Germany", while termLabel keeps the bare name.
                return JsonConvert.SerializeObject(
                    terms.Select(x => new {
                            termName = x.Name + (x.Parent != null ? "; " + x.Parent.Name : ""),
                            termLabel = x.Name
                        }
                    ).ToArray()
                );

            }
            catch (Exception ex)
            {
                String error = SPUtility.GetLocalizedString("$Resources:sems_ajax_error", "SemanticSearchJSResources", SPContext.Current.Web.Language);
                Logger.error("SemanticSearchAjax [getTermNames] Message: " + ex.Message);
                return JsonConvert.SerializeObject(new
                {
                    status = "error",
                    message = error,
                    error_summary = ex.Message
                });
            }
        }

        /// <summary>
        /// Returns the HTML for the tree refiner web part. It contains a hidden span carrying the
        /// configuration as attributes and the facet data as JSON, an optional selected-facets
        /// block, and one container div per configured refiner property. Problems with the proxy or
        /// the query produce an HTML placeholder; exceptions produce the JSON error object.
        /// </summary>
        [WebMethod]
        public static string getHTMLFacetTree
        (
              string searchstring
            , string useDefaultConfiguration
            , string numOfResults
            , string accuracyIndex
            , string refinersUsed
            , string webpartWidth
            , string refinerLabelsUsed
            , string extraQueryConstraints
            , string showSelectedFacets
            , string locationInternalName
            , string searchProxyId
            , string termstoreId
            , string expandTree
        )
        {

            try
            {
                Logger.log("SemanticSearchAjax [getHTMLFacetTree] Message: launched...");
                //find the number of results
                int limitResults = int.Parse(numOfResults);
                // As in the other search methods, numOfResults is parsed strictly and capped at
                // 50000.
                limitResults = (limitResults > 50000) ? 50000 : limitResults;

                // basic configuration
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termstoreId));
                if (termStore == null)
                {
                    throw new Exception("Unable to get termstore. User selected termstore ID: " + termstoreId + ".");
                }
                else
                {
                    Logger.log("SemanticSearchAjax [getHTMLFacetTree] Message: termstoreId " + termstoreId + ".");
                }

                //find SearchServiceApplicationProxy
                SearchQueryAndSiteSettingsServiceProxy searchQueryAndSiteSettingsProxy = SPFarm.Local.ServiceProxies.GetValue<SearchQueryAndSiteSettingsServiceProxy>();
                SearchServiceApplicationProxy searchServiceApplicationProxy = null;
                //no specific SearchServiceApplicationProxy was given -> use the first one
                if (searchProxyId == "")
                {
                    // An empty searchProxyId selects the first proxy. The ?. operators keep the
                    // log line from throwing when there is none.
                    searchServiceApplicationProxy = (SearchServiceApplicationProxy)searchQueryAndSiteSettingsProxy.ApplicationProxies.FirstOrDefault();
                    Logger.log("SemanticSearchAjax [getHTMLFacetTree] Message: the user has not specified a searchProxyId; using " + searchServiceApplicationProxy?.DisplayName + "(" + searchServiceApplicationProxy?.Id + ").");
                }
                else 
                {
                    //load and display all available search service application proxy IDs
                    SPServiceApplicationProxyCollection searchProxies = searchQueryAndSiteSettingsProxy.ApplicationProxies;
                    // Every proxy is visited, both to log all available ids and to find the
                    // requested one. If the matching proxy is not a SearchServiceApplicationProxy,
                    // the cast throws and the error JSON is returned.
                    IEnumerator<SPServiceApplicationProxy> enumerator = searchProxies.GetEnumerator();
                    String logString = "User has provided a Search Service Application Proxy Id: " + searchProxyId + ". Retrieving the list of application proxies: ";
                    while (enumerator.MoveNext())
                    {
                        SPServiceApplicationProxy proxy = enumerator.Current;
                        logString += proxy.DisplayName + "(" + proxy.TypeName +") Id=" + proxy.Id + ", ";
                        if (proxy.Id.ToString() == searchProxyId)
                        {
                            searchServiceApplicationProxy = (SearchServiceApplicationProxy)proxy;
                        }
                    }

                    Logger.log("SemanticSearchAjax [getHTMLFacetTree] Message: " + logString + ".");
                }

                // Without a proxy, a placeholder div is returned with every parameter HTML-escaped
                // and "{}" as its data. This keeps the configuration attributes available on the
                // page.
                if (searchServiceApplicationProxy == null)
                {
                    Logger.error("SemanticSearchAjax [getHTMLFacetTree] Message: I have not been able to retrieve a SearchServiceApplicationProxy.");
                    String unique_id_no_proxy = System.Guid.NewGuid().ToString();
                    return "<div class=\"grasp_tree_refiner grasp_refiner\" id=\"" + unique_id_no_proxy + "\">\r\n" +
                    "<span style=\"display:none;\" \r\n" +
                    "useDefaultConfig=\"" + SecurityElement.Escape(useDefaultConfiguration) + "\" \r\n" +
                    "numOfResults=\"" + SecurityElement.Escape(numOfResults) + "\" \r\n" +
                    "accuracyIndex=\"" + SecurityElement.Escape(accuracyIndex) + "\"\r\n" +
                    "refinersUsed=\"" + SecurityElement.Escape(refinersUsed) + "\"\r\n" +
                    "refinerLabelsUsed=\"" + SecurityElement.Escape(refinerLabelsUsed) + "\"\r\n" +
                    "extraQueryConstraints=\"" + SecurityElement.Escape(extraQueryConstraints) + "\"\r\n" +
                    "showSelectedFacets=\"" + SecurityElement.Escape(showSelectedFacets) + "\"\r\n" +
                    "location = \"" + SecurityElement.Escape(locationInternalName) + "\"\r\n" +
                    "termstoreId = \"" + SecurityElement.Escape(termstoreId) + "\"\r\n" +
                    "searchProxyId = \"" + SecurityElement.Escape(searchProxyId) + "\"\r\n" +
                    "expandtree = \"" + SecurityElement.Escape(expandTree) + "\">\r\n" + 
                    "{}</span></div>";
                }

                Logger.log("SemanticSearchAjax [getHTMLFacetTree] Message: Using this SearchServiceApplicationProxy:" + searchServiceApplicationProxy + ".");

                // Localized heading for the selected-facets block, read from the
                // SemanticSearchJSResources resource file.
                string strSelectedFacets = SPUtility.GetLocalizedString("$Resources:sems_selectedfacets", "SemanticSearchJSResources", SPContext.Current.Web.Language);

                Dictionary<string, SelectionType> selectionTypes = new Dictionary<string, SelectionType>();
                // refinersUsed has the form "prop=DEFAULT|other=MULTISELECT". Any value other than
                // "DEFAULT" counts as MULTISELECT. An entry without "=" throws
                // IndexOutOfRangeException, and a repeated property name makes Add throw.
                string[] parts = refinersUsed.Split('|');
                foreach (string part in parts)
                {
                    string[] subparts = part.Split('=');
                    selectionTypes.Add(subparts[0], (subparts[1] == "DEFAULT" ? SelectionType.DEFAULT : SelectionType.MULTISELECT));

                }

                /* To mitigate the problem with search refiners, we will perform the same search as above
                 * but using different pages. Additionally the results for all pages will be combined using a
                 * RefinementResult instance. This way we will be able to gather all available suggestions for the
                 * results returned from the above search query.
                 */
                int startRow = 1;
                List<XmlDocument> returnResults = new List<XmlDocument>();                

                //Wir möchten alle Ergebnisse. Da man aber nur 500 Ergebnisse pro Seite anfragen kann, 
                //muss man mehrere Seiten anfragen.
                //http://social.msdn.microsoft.com/Forums/en-US/7ee2a2d3-b7ca-471e-8979-78185a5353bf/getting-more-than-500-results-in-queryresults?forum=sharepointsearch
                bool hasMoreResults;
                // Each pass fetches one page of up to 500 results from the configured location.
                // The loop stops on an empty page or once startRow reaches the limit, the same
                // rule traced in getTermFrequencies.
                do
                {
                    Logger.log("SemanticSearchAjax [getHTMLFacetTree] Message: Retrieving the Location...");
                    QueryManager queryManager = new QueryManager();
                    LocationList locations = new LocationList();

                    //find the queried location
                    LocationConfiguration locationConfig = null;
                    // The location configurations are reloaded on every page. The requested
                    // internal name must match one exactly, including case.
                    LocationConfiguration[] locations_availabe = searchServiceApplicationProxy.GetLocationConfigurations(out long ts, out bool nullableAlwaysNull);
                    foreach (LocationConfiguration lc in locations_availabe)
                    {
                        if (lc.InternalName.Equals(locationInternalName))
                        {
                            locationConfig = lc;
                            break;
                        }
                    }
                    // An unknown location throws with the list of available internal names, which
                    // the client sees as error_summary.
                    if (locationConfig == null)
                    {
                        String msg = "The specified location (" + locationInternalName + ") is not present. ";
                        msg += "The following locations are available: ";
                        foreach (LocationConfiguration lc in locations_availabe)
                        {
                            msg += lc.InternalName + ",";
                        }
                        msg += ".Please check your configuration.";
                        throw new Exception(msg);
                    }
                    else
                    {
                        Logger.log("SemanticSearchAjax [getHTMLFacetTree] Message: Using this Location:" + locationInternalName + ".");
                    }

                    // The Location is created from the internal name just validated. TotalResults
                    // bounds the whole paged query.
                    Location location = new Location(locationInternalName, searchServiceApplicationProxy);
                    //alle results
                    location.TotalResults = limitResults;
                    //500 results per anfrage -> es müssen meherere anfragen gestartet werden, wenn man alle results will
                    location.ItemsPerPage = 500;
                    location.StartItem = startRow;
                    location.EnablePhonetic = true;
                    location.EnableStemming = true;
                    // The two fixed properties are always requested, and each configured refiner
                    // property is added to them. selectionTypes.Keys therefore decides which
                    // properties RefinementResult can count.
                    location.RequestedProperties = new System.Collections.Specialized.StringCollection { "owsmetadatafacetinfo", "owstaxidmetadataalltagsinfo" };
                    foreach (string oneRefinerProperty in selectionTypes.Keys)
                    {
                        location.RequestedProperties.Add(oneRefinerProperty);
                    }
                    // A null searchstring becomes empty, so the placeholder replacement below
                    // never receives null.
                    searchstring = (searchstring == null) ? "" : searchstring;

                    locations.Add(location);

                    //pass the searchstring to the location
                    string userquery = extraQueryConstraints;
                    // Unlike getTermFrequencies, no selected facets are appended. The query is
                    // only the constraint template with {searchboxquery} replaced.
                    userquery = userquery.Replace("{searchboxquery}", searchstring, StringComparison.OrdinalIgnoreCase);
                    queryManager.UserQuery = userquery;


                    queryManager.Add(locations);
                    queryManager.IsTriggered(locations);

                    XmlDocument returnResult = queryManager.GetResults();

                    // A null result on any page returns the placeholder div at once, discarding
                    // the pages already collected.
                    if (returnResult == null)
                    {
                        String unique_id_failed = System.Guid.NewGuid().ToString();
                        return "<div class=\"grasp_tree_refiner grasp_refiner\" id=\"" + unique_id_failed + "\">\r\n" +
                        "<span style=\"display:none;\" \r\n" +
                        "useDefaultConfig=\"" + SecurityElement.Escape(useDefaultConfiguration) + "\" \r\n" +
                        "numOfResults=\"" + SecurityElement.Escape(numOfResults) + "\" \r\n" +
                        "accuracyIndex=\"" + SecurityElement.Escape(accuracyIndex) + "\"\r\n" +
                        "refinersUsed=\"" + SecurityElement.Escape(refinersUsed) + "\"\r\n" +
                        "refinerLabelsUsed=\"" + SecurityElement.Escape(refinerLabelsUsed) + "\"\r\n" +
                        "extraQueryConstraints=\"" + SecurityElement.Escape(extraQueryConstraints) + "\"\r\n" +
                        "showSelectedFacets=\"" + SecurityElement.Escape(showSelectedFacets) + "\"\r\n" +
                        "location = \"" + SecurityElement.Escape(locationInternalName) + "\"\r\n" +
                        "termstoreId = \"" + SecurityElement.Escape(termstoreId) + "\"\r\n" +
                        "searchProxyId = \"" + SecurityElement.Escape(searchProxyId) + "\"\r\n" +
                        "expandtree = \"" + SecurityElement.Escape(expandTree) + "\">\r\n" +
                        "{}</span></div>";
                    }
                    returnResults.Add(returnResult);

                    // startRow advances by the count actually returned, so a short page ends the
                    // loop when it pushes startRow to the limit.
                    startRow = startRow + location.ReturnedResults;
                    hasMoreResults = location.ReturnedResults > 0 && startRow < limitResults;

                } while (hasMoreResults);


                /* Get all relevant nodes. A node is relevant, if it is connected to at least one search result. */
                String apply_lang = SPUtility.GetLocalizedString("$Resources:sems_treerefiner_apply", "SemanticSearchJSResources", SPContext.Current.Web.Language);
                String clear_lang = SPUtility.GetLocalizedString("$Resources:sems_treerefiner_clear", "SemanticSearchJSResources", SPContext.Current.Web.Language);
                // multiselect is set inside the Select lambda below and later written into the
                // span. It is true when any rendered refiner is MULTISELECT.
                bool multiselect = false;

                RefinementResult refinementResult = new RefinementResult(returnResults);
                // getFacetTerms returns, per property, a dictionary of FacetNode. Those nodes are
                // rendered as divs and also serialized into the span.
                Dictionary<string, Dictionary<string, FacetNode>> nodes = refinementResult.getFacetTerms(new TaxonomySession(SPContext.Current.Site), selectionTypes.Keys.ToArray<string>());
                

                // ToArray at the end runs this lambda for every property before str_template reads
                // multiselect. Leaving the sequence lazy would leave multiselect false when the
                // template is built.
                String[] refinerDivs = nodes.Keys.Select(
                    x =>
                    {
                        // Names are read from the first FacetNode of each property, so an empty
                        // inner dictionary makes First throw and ends in the error response.
                        String internalName = nodes[x].First().Value.MetadataPropertyInternal;
                        String internalNameUC = nodes[x].First().Value.MetadataPropertyInternalUC;
                        String displayName = nodes[x].First().Value.MetadataPropertyDisplay;

                        // A property is rendered only if refinersUsed names it by internal name,
                        // by its UC variant or by display name. Otherwise it contributes an empty
                        // string to the joined divs.
                        if (!selectionTypes.ContainsKey(internalName) && !selectionTypes.ContainsKey(internalNameUC) && !selectionTypes.ContainsKey(displayName))
                            return "";


                        // The refiner is multi-select if any of the three names it matches maps to
                        // MULTISELECT.
                        bool currentMultiSelect = (selectionTypes.ContainsKey(internalName) && selectionTypes[internalName] == SelectionType.MULTISELECT) || (selectionTypes.ContainsKey(internalNameUC) && selectionTypes[internalNameUC] == SelectionType.MULTISELECT) || (selectionTypes.ContainsKey(displayName) && selectionTypes[displayName] == SelectionType.MULTISELECT);
                        multiselect |= currentMultiSelect;

                        String multiselectButtons = "";
                        if (currentMultiSelect)
                        {
                            multiselectButtons += "<div class=\"grasp_term_tree_view_multiselect_buttons\">";
                            // Apply and clear links get ids ending in the property key, so the
                            // client script can bind them to that refiner's tree.
                            multiselectButtons += String.Format("<span><a id=\"grasp_term_tree_view_apply_{0}\">{1}</a></span>", x, apply_lang);
                            multiselectButtons += String.Format("<span> | <a id=\"grasp_term_tree_view_clear_{0}\">{1}</a></span>", x, clear_lang);
                            multiselectButtons += "</div>";
                        }

                       


                        // refinerLabelsUsed uses the same "prop=label|..." form as refinersUsed
                        // and is parsed again for each property. A malformed entry throws
                        // IndexOutOfRangeException, and a repeated name makes Add throw.
                        Dictionary<String, String> refinerLabels = new Dictionary<string, string>();
                        foreach (String one in refinerLabelsUsed.Split('|'))
                        {
                            String[] subparts = one.Split('=');
                            refinerLabels.Add(subparts[0], subparts[1]);
                        }

                        String title = "";
                        // A configured, non-empty label for the internal name wins. Otherwise the
                        // property's display name is the title.
                        if (refinerLabels.ContainsKey(nodes[x].First().Value.MetadataPropertyInternal) && refinerLabels[nodes[x].First().Value.MetadataPropertyInternal] != "")
                        {
                            title = refinerLabels[nodes[x].First().Value.MetadataPropertyInternal];
                        }
                        else
                        {
                            title = nodes[x].First().Value.MetadataPropertyDisplay;
                        }


                        // The dynatree container's class includes the property key, so the client
                        // script can locate the container for each property. The title is escaped
                        // before it is inserted.
                        String div_template = String.Format("<div><div><a class=\"ms-ref-refinername\" href=\"javascript: return;\">{1}</a></div><div class=\"grasp_term_tree_view_dynatree_{0} grasp_term_tree_view_dynatree\"></div>{2}</div>", x, SecurityElement.Escape(title), multiselectButtons);

                        return div_template;
                    }
                ).ToArray();

                String dynatree_node_list = "";
                String attrSelectedFacets = "display:none";
                // Only the text "true", in any case, shows the selected-facets block. All other
                // values hide it.
                if (showSelectedFacets.ToLower() == "true")
                {
                    attrSelectedFacets = "display:block";
                }
                // The selected-facets heading, an empty list for the selected entries and a rule
                // are rendered, all sharing the same display style.
                dynatree_node_list = String.Format("<div style=\"{1}\"><b><a class=\"ms-ref-refinername\" href=\"javascript: return;\">{0}</a></b></div><ul style=\"{1}\" class=\"grasp_treerefiner_selectedfacettes\"></ul><div style=\"{1}\"><hr /></div>", strSelectedFacets, attrSelectedFacets);

                /*dynatree expects a JSON object */
                StringWriter sw = new StringWriter();
                JsonSerializer serializer = new JsonSerializer();
                // The whole nodes dictionary, for all properties, is serialized to JSON for the
                // client-side tree.
                serializer.Serialize(sw, nodes);

                // useDefaultConfig is reduced to "true" or "false". Only the exact lowercase
                // "true" enables it.
                string useDefaultConfig = (useDefaultConfiguration == "true") ? "true" : "false";

                // A fresh GUID as element id keeps several refiner web parts on one page apart.
                String unique_id = System.Guid.NewGuid().ToString();
                // multiselect is concatenated as a bool, so the attribute reads "True" or "False".
                // Placeholders {3} to {13} receive escaped parameters; {0} is the JSON, {2} the
                // selected-facets block and {1} the refiner divs.
                String str_template = "<div class=\"grasp_tree_refiner grasp_refiner\" id=\"" + unique_id + "\">\r\n"+
                    "<span style=\"display:none;\" \r\n" +
                    "useDefaultConfig=\"" + useDefaultConfig + "\" \r\n" +
                    "numOfResults=\"{4}\" \r\n" +
                    "accuracyIndex=\"{5}\"\r\n" +
                    "refinersUsed=\"{6}\"\r\n" +
                    "webpartWidth=\"{7}\"\r\n" +
                    "multiselect=\"" + multiselect + "\"\r\n" +
                    "refinerLabelsUsed=\"{8}\"\r\n" +
                    "location = \"{9}\"\r\n" +
                    "searchProxyId = \"{10}\"\r\n" +
                    "termstoreId = \"{11}\"\r\n" +
                    "expandtree = \"{12}\"\r\n" +
                    "extraQueryConstraints=\"{3}\"\r\n" +
                    "showSelectedFacets=\"{13}\">{0}</span>{2}{1}</div>";
                String div_refiners = String.Join("", refinerDivs);

                // The JSON is passed as a format argument, so its braces are not parsed as format
                // items. All other parameters are escaped with SecurityElement.Escape before they
                // go into attributes.
                String resultString = String.Format(str_template, sw.ToString(), div_refiners, dynatree_node_list, SecurityElement.Escape(extraQueryConstraints),
                    SecurityElement.Escape(numOfResults), SecurityElement.Escape(accuracyIndex), SecurityElement.Escape(refinersUsed), SecurityElement.Escape(webpartWidth), SecurityElement.Escape(refinerLabelsUsed),
                    SecurityElement.Escape(locationInternalName), SecurityElement.Escape(searchProxyId), SecurityElement.Escape(termstoreId), SecurityElement.Escape(expandTree), SecurityElement.Escape(showSelectedFacets));

                return resultString;
            }
            catch (Exception ex)
            {
                String error = SPUtility.GetLocalizedString("$Resources:sems_ajax_error", "SemanticSearchJSResources", SPContext.Current.Web.Language);
                Logger.error("SemanticSearchAjax [getHTMLFacetTree] Message: " + ex.Message);
                return JsonConvert.SerializeObject(new
                {
                    status = "error",
                    message = error,
                    error_summary = ex.Message
                });
            }
        }
        

        /// <summary>
        ///   This web method searches in SharePoint Manage Metadata Service for terms that match the given search term in the search box
        /// </summary>
        /// <param name="searchTerm">The term that must match the term</param>
        /// <param name="Termstore">Name of the termstore to search in</param>
        /// <param name="Group">Id of the group to search in, or an empty Guid to search the whole termstore</param>
        /// <param name="TermSet">Id of the termset to search in, or an empty Guid to search the whole group</param>
        /// <param name="URL">URL that is used to create the links; API: {{$termURI}}: come from a term property "uri" or "wssuri". They are in $wss:wssuri and $wss:wssuri. {{$termGUID}} is the guid of the term. {{$searchTerm}} the search term and {{$termLabel}} is the label of the term</param>
        /// <param name="ResultLimit">This parameters limits the number ot terms that are returned, but in the case of hiding unused terms, it is possible that less terms are returned.</param>
        /// <param name="ShowOnlyUsedTerms">flag to hide all unused terms of the matching terms</param>
        /// <returns></returns>
        [WebMethod]
        public static string searchForTerm(string searchTerm, string Termstore, string Group, string TermSet, string Term, string URL, int ResultLimit, bool ShowOnlyUsedTerms)
        {
            // Returns an HTML list of terms matching searchTerm. When a termset is selected, a
            // label in Term restricts the search to below that term.
            try
            {
                // A null or blank search term returns an empty string without touching the term
                // store.
                if (searchTerm == null || searchTerm.Trim() == "")
                    return "";

                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                // The store is matched by exact name. Unlike getMatchingTerms there is no
                // fallback, so an unknown name leaves selected_termstore null for the lookups
                // below.
                TermStore selected_termstore = session.TermStores.FirstOrDefault(x => x.Name == Termstore);

                List<MatchingTerm> results = new List<MatchingTerm>();

                // The same empty-GUID rule as in getMatchingTerms picks the scope: whole store,
                // group, term set, or below a term.
                if (Group == Guid.Empty.ToString())
                {
                    // No group selected => search in whole Termstore
                    results = GraspTermStore.GetTermsAndSynonyms(selected_termstore, searchTerm, ResultLimit, new SpecialCharsTokenizer(), ShowOnlyUsedTerms);

                }
                else
                {
                    
                    if (TermSet == Guid.Empty.ToString())
                    {
                        //No termset selcted but a group => search only in selected group
                        Group selected_group = selected_termstore.Groups.FirstOrDefault(x => x.Id.ToString() == Group);
                        results = GraspTermStore.GetTermsAndSynonyms(selected_group, searchTerm, ResultLimit, new SpecialCharsTokenizer(), ShowOnlyUsedTerms);
                    }
                    else
                    {
                        // A non-empty Term is a label looked up inside the selected term set. The
                        // first term with that label is used.
                        if (Term != "")
                        {
                            //Term Set and a Term has been selected => search only below the selected Term
                            Group selected_group = selected_termstore.Groups.FirstOrDefault(x => x.Id.ToString() == Group);
                            TermSet selected_termset = selected_group.TermSets.FirstOrDefault(x => x.Id.ToString() == TermSet);
                            Term selected_term = selected_termset.GetTerms(Term, false).FirstOrDefault();

                            // If no term carries that label, results stays empty and an empty list
                            // is rendered.
                            if (selected_term != null)
                            {
                                results = GraspTermStore.GetTermsAndSynonyms(selected_term, searchTerm, ResultLimit, new SpecialCharsTokenizer(), ShowOnlyUsedTerms);
                            }
                        }
                        else
                        {
                            Group selected_group = selected_termstore.Groups.FirstOrDefault(x => x.Id.ToString() == Group);
                            TermSet selected_termset = selected_group.TermSets.FirstOrDefault(x => x.Id.ToString() == TermSet);
                            results = GraspTermStore.GetTermsAndSynonyms(selected_termset, searchTerm, ResultLimit, new SpecialCharsTokenizer(), ShowOnlyUsedTerms);
                        }
                    }
                }

                // The search term is passed along both for highlighting and for the
                // {{$searchTerm}} placeholder in URL.
                return printMatchingTerms(results, searchTerm, URL);
            }
            catch (Exception ex)
            {
                String error = SPUtility.GetLocalizedString("$Resources:sems_ajax_error", "SemanticSearchJSResources", SPContext.Current.Web.Language);
                Logger.error("SemanticSearchAjax [searchForTerm] Message: " + ex.Message);
                return JsonConvert.SerializeObject(new
                {
                    status = "error",
                    message = error,
                    error_summary = ex.Message
                });
            }
        }

        /// <summary>
        /// Renders each MatchingTerm as a list item. It holds the highlighted preferred label
        /// linked to the filled-in URL, followed by the alternative labels as further links in
        /// parentheses.
        /// </summary>
        private static string printMatchingTerms(List<MatchingTerm> results, string searchTerm, string URL)
        {            
            StringBuilder sb = new StringBuilder();
            sb.Append("<div class=\"grasp_matchingterms\">");
            sb.Append("<ul>");
            foreach (MatchingTerm res in results)
            {
                sb.Append("<li>");


                //highlight the search query
                String prefLabel = res.PreferredLabel;
                // The pattern is rebuilt for every result from the same search term, so every item
                // highlights the same tokens.
                List<string> searchTerms = new SpecialCharsTokenizer().tokenize(searchTerm).ToList<string>();
                // Tokens are escaped and joined as alternatives. E.g. "red car" tokenized to "red"
                // and "car" gives "(red|car)", and blank tokens are skipped.
                string pattern = "(";
                for (int i = 0; i < searchTerms.Count; i++)
                {
                    if (searchTerms[i].Trim() == "")
                        continue;

                    if (pattern != "(")
                    {
                        pattern += "|";
                    }

                    pattern += Regex.Escape(searchTerms[i]);
                }
                pattern += ")";
                // $1 re-inserts the matched text in its original case inside the highlight span,
                // because matching ignores case.
                prefLabel = Regex.Replace(prefLabel, pattern, "<span class=\"grasp_matchingterms_highlight\">$1</span>", RegexOptions.IgnoreCase);

                //Replace URL placeholders
                string perfURL = URL;
                // {{$termLabel}} is replaced last. perfURL keeps it, so the same base URL can be
                // filled with the preferred label and with each alternative label.
                perfURL = perfURL.Replace("{{$termURI}}", res.TermURI);
                perfURL = perfURL.Replace("{{$termGUID}}", res.TermGUID.ToString());
                perfURL = perfURL.Replace("{{$searchTerm}}", searchTerm);
                string prefLabelURL = perfURL.Replace("{{$termLabel}}", res.PreferredLabel);

                // The URL and the attribute values are HTML-encoded, while prefLabel is inserted
                // with its highlight markup.
                sb.Append(String.Format("<a class=\"preflabel\" href=\"{0}\" termStoreName=\"{2}\" termId=\"{3}\" termuri=\"{4}\">{1}</a>", Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(prefLabelURL), prefLabel, Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(res.TermStoreName), Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(res.TermGUID.ToString()), Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(res.TermURI)));

                // Alternative labels are comma-separated inside "(...)" in small text. The counter
                // i only decides whether a separator comes first.
                if (res.AltLabels.Count > 0)
                {
                    sb.Append(", <small>(");
                    int i = 0;
                    foreach (String altLabel in res.AltLabels)
                    {

                        // Each alternative label gets its own link, with that label placed into
                        // {{$termLabel}}.
                        String altURL = perfURL.Replace("{{$termLabel}}", altLabel);

                        if (i > 0)
                        {
                            sb.Append(", ");
                        }

                        String innerAltLabel = Regex.Replace(altLabel, pattern, "<span class=\"grasp_matchingterms_highlight\">$1</span>", RegexOptions.IgnoreCase);

                        sb.Append(String.Format("<a class=\"altlabel\" href=\"{0}\">{1}</a>", Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(altURL), innerAltLabel));
                        i++;
                    }
                    sb.Append(")</small>");
                }

                sb.Append("</li>");
            }
            sb.Append("</ul>");
            sb.Append("</div>");
            return sb.ToString();
        }


        /// <summary>
        /// This web method searches in the result set of an initial search query to extract related terms
        ///    from terms that are used in in the result set.
        /// </summary>
        /// <param name="searchstring">The search query</param>
        /// <param name="Termstore">Name of the selected termstore</param>
        /// <param name="URL">token URL that are used to build the html links: The API: {{$termURI}}: come from a term
        ///     property "uri" or "wssuri". They are in $wss:wssuri and $wss:wssuri. {{$termGUID}} is the guid of the
        ///     term. {{$searchTerm}} the search term and {{$termLabel}} is the label of the term</param>
        /// <param name="ResultLimit">Limit of the search Query</param>
        /// <returns></returns>
        [WebMethod]
        public static string searchRelatedForTermsBySearchResults(string searchstring, string Termstore, string URL, string ResultLimit)
        {
            // Runs one search on "LocalSearchIndex", takes the taxonomy terms tagged on the
            // results, and renders the distinct terms related to them as HTML. The searched terms
            // themselves are not listed.
            try
            {
                //find SearchServiceApplicationProxy
                SearchQueryAndSiteSettingsServiceProxy searchQueryAndSiteSettingsProxy = SPFarm.Local.ServiceProxies.GetValue<SearchQueryAndSiteSettingsServiceProxy>();
                SearchServiceApplicationProxy searchServiceApplicationProxy = (SearchServiceApplicationProxy)searchQueryAndSiteSettingsProxy.ApplicationProxies.FirstOrDefault();

                if (searchServiceApplicationProxy == null)
                {
                    return "";
                }

                QueryManager queryManager = new QueryManager();
                LocationList locations = new LocationList();

                // The location name is fixed here. The web part cannot choose another result
                // source for this method.
                Location location = new Location("LocalSearchIndex", searchServiceApplicationProxy);
                // ResultLimit is parsed for each setting, so non-numeric text throws into the
                // error response. Only one page of that size is requested.
                location.ReturnedResults = int.Parse(ResultLimit);
                location.TotalResults = int.Parse(ResultLimit);
                location.ItemsPerPage = int.Parse(ResultLimit);
                location.EnablePhonetic = true;
                location.EnableStemming = true;
                location.RequestedProperties = new System.Collections.Specialized.StringCollection { "owsmetadatafacetinfo", "owstaxidmetadataalltagsinfo" };
                searchstring = (searchstring == null) ? "" : searchstring;

                locations.Add(location);

                //pass the searchstring to the location
                queryManager.UserQuery = searchstring;


                queryManager.Add(locations);
                queryManager.IsTriggered(locations);

                XmlDocument returnResult = queryManager.GetResults();

                // A null result gives an empty string rather than an empty list.
                if (returnResult == null)
                {
                    return "";
                }



                // RefinementResult is built from this single XmlDocument; there is no paging here.
                RefinementResult refinementResult = new RefinementResult(returnResult);

                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                // Facets are read from both taxonomy properties. Every FacetNode found under
                // either key is treated the same.
                Dictionary<string, Dictionary<string, FacetNode>> results = refinementResult.getFacetTerms(session, new string[] { "owsmetadatafacetinfo", "owstaxidmetadataalltagsinfo" });

                // The store is looked up by name and falls back to the first store of the session,
                // as in searchRelatedForTermsByGUID.
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Name == Termstore);
                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }


                Dictionary<Term, List<Term>> tmpDict = new Dictionary<Term, List<Term>>();

                //find terms
                foreach (string key in results.Keys)
                {
                    foreach(FacetNode oneNode in results[key].Values) {
                        // Each facet's TermGUID must parse as a GUID. Terms missing from the store
                        // are skipped.
                        Term cur_term = termStore.GetTerm(new Guid(oneNode.TermGUID));

                        if (cur_term == null)
                            continue;

                        List<Term> related_terms;
                        // When the term is already a key, its list is reused, so related terms
                        // from repeated facets are appended to the same list.
                        if (!tmpDict.ContainsKey(cur_term))
                        {
                            related_terms = new List<Term>();
                            tmpDict.Add(cur_term, related_terms);
                        }
                        else
                        {
                            related_terms = tmpDict[cur_term];
                        }

                        // TermTools.getRelatedGUIDs supplies the related ids. Those that resolve
                        // in the term's own store are added, and the others are dropped.
                        String[] related = TermTools.getRelatedGUIDs(cur_term);
                        foreach (String one in related)
                        {
                            Term relatedTerm = cur_term.TermStore.GetTerm(new Guid(one));                           
                            if (relatedTerm != null)
                                related_terms.Add(relatedTerm);
                        }

                    }
                }

                //print results
                return printRelatedTerms(tmpDict, "", false, URL);
            }
            catch (Exception ex)
            {
                String error = SPUtility.GetLocalizedString("$Resources:sems_ajax_error", "SemanticSearchJSResources", SPContext.Current.Web.Language);
                Logger.error("SemanticSearchAjax [searchRelatedForTermsBySearchResults] Message: " + ex.Message);
                return JsonConvert.SerializeObject(new
                {
                    status = "error",
                    message = error,
                    error_summary = ex.Message
                });
            }
        }

        /// <summary>
        /// Renders the terms related to one term given by GUID, as the same HTML list that
        /// printRelatedTerms builds. An unknown term returns an empty string.
        /// </summary>
        [WebMethod]
        public static string searchRelatedForTermsByGUID(string termGuid, string Termstore, string URL)
        {
            try
            {
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Name == Termstore);
                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }

                // A termGuid that is not a GUID throws, and the caller receives the JSON error
                // object.
                Term term = termStore.GetTerm(new Guid(termGuid));

                if (term == null)
                    return "";

                
                // The dictionary holds a single key so that the shared printRelatedTerms renderer
                // can be reused.
                Dictionary<Term, List<Term>> result = new Dictionary<Term, List<Term>>();

                List<Term> relatedTerms = new List<Term>();
                result.Add(term, relatedTerms);

                String[] related = TermTools.getRelatedGUIDs(term);
                foreach (String one in related)
                {
                    Term relatedTerm = term.TermStore.GetTerm(new Guid(one));
                    if (relatedTerm != null)
                        relatedTerms.Add(relatedTerm);
                }


                //print results
                return printRelatedTerms(result, "", false, URL);
            }
            catch (Exception ex)
            {
                String error = SPUtility.GetLocalizedString("$Resources:sems_ajax_error", "SemanticSearchJSResources", SPContext.Current.Web.Language);
                Logger.error("SemanticSearchAjax [searchRelatedForTermsByGUID] Message: " + ex.Message);
                return JsonConvert.SerializeObject(new
                {
                    status = "error",
                    message = error,
                    error_summary = ex.Message
                });
            }
        }

        /// <summary>
        ///   This web method searches in SharePoint Manage Metadata Service for terms that match the given substring
        /// </summary>
        /// <param name="substring">stemmed term that has the be in the term</param>
        /// <param name="Termstore">Name of the termstore to search in</param>
        /// <param name="Group">Id of the group to search in, or an empty Guid to search the whole termstore</param>
        /// <param name="TermSet">Id of the termset to search in, or an empty Guid to search the whole group</param>
        /// <param name="URL">token URL that are used to build the html links: The API: {{$termURI}}: come from a term property "uri" or "wssuri". They are in $wss:wssuri and $wss:wssuri. {{$termGUID}} is the guid of the term. {{$searchTerm}} the search term and {{$termLabel}} is the label of the term</param>
        /// <param name="ResultLimit">limit of considered terms</param>
        /// <returns></returns>
        [WebMethod]
        public static string searchRelatedForTerms(string substring, string Termstore, string Group, string TermSet, string Term, string URL, int ResultLimit)
        {
            // Finds terms containing the substring in the chosen scope, then renders the distinct
            // terms related to them. Highlighting and {{$searchTerm}} use the substring.
            try
            {
                // A null or blank substring returns an empty string before any lookup.
                if (substring == null || substring.Trim() == "")
                {
                    return "";
                }

                // One tokenizer instance is shared by every GetTerms call below.
                Tokenizer tokenizer = new SpecialCharsTokenizer();

                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStore selected_termstore = session.TermStores.FirstOrDefault(x => x.Name == Termstore);

                if (selected_termstore == null)
                {
                    // Unlike searchForTerm, an unknown store name falls back to the first term
                    // store.
                    selected_termstore = session.TermStores[0];
                }


                List<Term> matchingTerms = new List<Term>();
                // Scope selection matches searchForTerm: whole store, group, below a term chosen
                // by label, or term set. Matching uses the web's language and ResultLimit.
                if (Group == Guid.Empty.ToString())
                {
                    // No group selected => search whole Termstore
                    matchingTerms = GraspTermStore.GetTerms(selected_termstore, substring, SPContext.Current.Web.Language, false, ResultLimit, tokenizer);

                }
                else
                {
                    if (TermSet == Guid.Empty.ToString())
                    {
                        //No termset selcted but a group => search only in selected group

                        Group selected_group = selected_termstore.Groups.FirstOrDefault(x => x.Id.ToString() == Group);
                        matchingTerms = GraspTermStore.GetTerms(selected_group, substring, SPContext.Current.Web.Language, false, ResultLimit, tokenizer);
                    }
                    else
                    {
                        if (Term != "")
                        {
                            //Terms Set and a Term has been selected => search only below the selected Term

                            Group selected_group = selected_termstore.Groups.FirstOrDefault(x => x.Id.ToString() == Group);
                            TermSet selected_termset = selected_group.TermSets.FirstOrDefault(x => x.Id.ToString() == TermSet);
                            Term selected_term = selected_termset.GetTerms(Term, false).FirstOrDefault();

                            // An unmatched term label leaves matchingTerms empty, which renders an
                            // empty list.
                            if (selected_term != null)
                            {
                                matchingTerms = GraspTermStore.GetTerms(selected_term, substring, SPContext.Current.Web.Language, false, ResultLimit, tokenizer);
                            }
                        }
                        else
                        {
                            Group selected_group = selected_termstore.Groups.FirstOrDefault(x => x.Id.ToString() == Group);
                            TermSet selected_termset = selected_group.TermSets.FirstOrDefault(x => x.Id.ToString() == TermSet);

                            matchingTerms = GraspTermStore.GetTerms(selected_termset, substring, SPContext.Current.Web.Language, false, ResultLimit, tokenizer);
                        }
                    }
                }


                Dictionary<Term, List<Term>> tmpDict = new Dictionary<Term, List<Term>>();

                //find related terms for each matching term
                foreach (Term matchTerm in matchingTerms)
                {
                    // Each matching term gets a list, even if it ends up empty. Only the related
                    // terms are printed.
                    if (!tmpDict.ContainsKey(matchTerm))
                    {
                        tmpDict.Add(matchTerm, new List<Term>());
                    }

                    // Related GUIDs resolve in the matching term's own store. Unresolvable ids are
                    // skipped.
                    String[] relatedGuid = TermTools.getRelatedGUIDs(matchTerm);
                    foreach (string one in relatedGuid)
                    {
                        Term curRelatedTerm = matchTerm.TermStore.GetTerm(new Guid(one));
                        if (curRelatedTerm != null)
                            tmpDict[matchTerm].Add(curRelatedTerm);
                    }
                }

                //print results
                return printRelatedTerms(tmpDict, substring, true, URL);
            }
            catch (Exception ex)
            {
                String error = SPUtility.GetLocalizedString("$Resources:sems_ajax_error", "SemanticSearchJSResources", SPContext.Current.Web.Language);
                Logger.error("SemanticSearchAjax [searchRelatedForTerms] Message: " + ex.Message);
                return JsonConvert.SerializeObject(new
                {
                    status = "error",
                    message = error,
                    error_summary = ex.Message
                });
            }
        }

        /// <summary>
        /// Flattens all related-term lists into one list, removes repeats, sorts by Name and
        /// renders one list item per term via printTerm. The dictionary keys are not printed.
        /// </summary>
        private static string printRelatedTerms(
              Dictionary<Term, List<Term>> results
            , string substring
            , bool showTerms
            , string URL
        )
        {
            // Terms related to several keys are collected once for each key before Distinct runs.
            List<Term> allrelevantTerms = new List<Term>();
            foreach (Term term in results.Keys)
            {
                foreach (Term related in results[term])
                {
                    allrelevantTerms.Add(related);
                }
            }

            // Sorting by Name gives a stable alphabetical list whatever order the keys were
            // visited in.
            IEnumerable<Term> distinctRelatedTerms = allrelevantTerms.Distinct();

            var distinctRelatedTermsSorted = distinctRelatedTerms.OrderBy(x => x.Name);


            StringBuilder sb = new StringBuilder();

            //prepare results
            sb.Append("<div class=\"grasp_relatedterms\">");
            sb.Append("<ul>");

            foreach (Term term in distinctRelatedTermsSorted)
            {
                sb.Append("<li>");
                printTerm(sb, term, substring, URL);
                sb.Append("</li>");
            }
            sb.Append("</ul>");
            sb.Append("</div>");

            return sb.ToString();
        }

        /// <summary>
        /// Appends one term's link to sb. The term's default label is highlighted with the
        /// substring's tokens and linked to the filled-in URL, followed by any alternative labels
        /// that contain a token.
        /// </summary>
        private static void printTerm(StringBuilder sb, Term relatedTerm, string substring, string URL)
        {
            Tokenizer tokenizer = new SpecialCharsTokenizer();
            // The same token-to-alternation pattern as in printMatchingTerms is built, e.g.
            // "(red|car)".
            List<string> searchTerms = tokenizer.tokenize(substring).ToList<string>();

            //highlight the search query
            string pattern = "(";
            for (int i = 0; i < searchTerms.Count; i++)
            {
                if (searchTerms[i].Trim() == "")
                    continue;

                if (pattern != "(")
                {
                    pattern += "|";
                }

                pattern += Regex.Escape(searchTerms[i]);
            }
            pattern += ")";


            //find all labels
            string prefLabel = relatedTerm.Labels.First(x => x.IsDefaultForLanguage).Value;
            // The plain label is kept for the URL, and textPrefLabel gets the highlight markup.
            string textPrefLabel = prefLabel;
            // With no usable tokens the pattern is "()", which would match the empty string
            // everywhere, so the preferred label is left unhighlighted.
            if (pattern != "()")
                textPrefLabel = Regex.Replace(textPrefLabel, pattern, "<span class=\"grasp_relatedterms_highlight\">$1</span>", RegexOptions.IgnoreCase);


            //Replace URL placeholders
            string perfURL = URL;
            // The term's custom property "uri" fills {{$termURI}}. A missing property gives the
            // default KeyValuePair, whose null Value becomes an empty string.
            string uri = relatedTerm.CustomProperties.FirstOrDefault(x => x.Key == "uri").Value;
            perfURL = perfURL.Replace("{{$termURI}}", uri == null ? "" : uri);
            perfURL = perfURL.Replace("{{$termGUID}}", relatedTerm.Id.ToString());
            perfURL = perfURL.Replace("{{$searchTerm}}", substring);
            string prefLabelURL = perfURL.Replace("{{$termLabel}}", prefLabel);

            // Attribute values and the URL are HTML-encoded, and the label text carries its
            // highlight spans.
            sb.Append(String.Format("<a class=\"preflabel\" href=\"{0}\" termStoreName=\"{2}\" termId=\"{3}\" termuri=\"{4}\">{1}</a>", Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(prefLabelURL), textPrefLabel, Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(relatedTerm.TermStore.Name), Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(relatedTerm.Id.ToString()), Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(uri == null ? "" : uri)));

            // Only non-default labels whose lowercased value contains one of the tokens are
            // listed. When the tokenizer yields no tokens, Any is false and no alternative labels
            // appear.
            IEnumerable<Label> altLabels = relatedTerm.Labels.Where(x => searchTerms.Any(y => x.Value.ToLower().Contains(y)) && x.IsDefaultForLanguage == false);
            if (altLabels.Count() > 0)
            {
                sb.Append("( ");
                int i = 0;

                foreach (Label name in altLabels)
                {

                    String altURL = perfURL.Replace("{{$termLabel}}", name.Value);

                    if (i > 0)
                    {
                        sb.Append(", ");
                    }
                    String innerAltLabel = Regex.Replace(name.Value, pattern, "<span class=\"grasp_relatedterms_highlight\">$1</span>", RegexOptions.IgnoreCase);

                    sb.Append(String.Format("<a class=\"altlabel\" href=\"{0}\">{1}</a>", Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(altURL), innerAltLabel));
                    i++;
                }
                sb.Append(" )");
            }
        }


        /// <summary>
        /// MessageName gives this overload its own web-method name, since it shares getTermNames
        /// with the five-parameter method. It maps each given id to a display name in the web's
        /// language.
        /// </summary>
        [WebMethod(MessageName = "getTermNamesByIds")]
        public static string getTermNames(string termIds)
        {
            try
            {
                // The web's UI language picks the label; terms without a label in it use their
                // Name.
                uint current_language = SPContext.Current.Web.Language;

                Dictionary<string, string> result = new Dictionary<string, string>();
                String[] terms = termIds.Split(',');

                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStoreCollection ts_collection = session.TermStores;

                // Every term store is searched for each id, and the first store that has the term
                // wins. Ids found nowhere are simply absent from the result.
                foreach (string termid in terms)
                {
                    foreach (TermStore ts in ts_collection)
                    {
                        // An id that is not a GUID throws here, and the whole call returns the
                        // JSON error object.
                        Term term = ts.GetTerm(new Guid(termid));
                        if (term == null)
                            continue;

                        Label cur_label = term.Labels.FirstOrDefault(x => x.Language == current_language);
                        // Keys are written as Guid.ToString(), lowercase with hyphens, whatever
                        // spelling the caller sent. A repeated id just overwrites the same entry.
                        result[term.Id.ToString()] = (cur_label != null ? cur_label.Value : term.Name);
                        break;
                    }
                }

                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                String error = SPUtility.GetLocalizedString("$Resources:sems_ajax_error", "SemanticSearchJSResources", SPContext.Current.Web.Language);
                Logger.error("SemanticSearchAjax [searchForTerm] Message: " + ex.Message);
                return JsonConvert.SerializeObject(new
                {
                    status = "error",
                    message = error,
                    error_summary = ex.Message
                });
            }
        }

        /// <summary>
        /// Resolves the root terms of all subtrees that GraspTermStore.getMultiSubtrees reports for
        /// the given term. A null term throws ArgumentException, which getTermNames turns into its
        /// error response.
        /// </summary>
        private static List<Term> getMultipleRootNodes_(TermStore termStore, Term term)
        {

            if (term == null)
            {
                throw new ArgumentException();
            }

            // The callback receives subtree id lists but does nothing with them. Only the returned
            // root GUIDs are used.
            List<Guid> trees = GraspTermStore.getMultiSubtrees(term, delegate(List<string> subtreeIds)
            {
            });

            // Each root GUID is looked up in the given store. A GUID not found there yields a null
            // entry in the list.
            return trees.Select(x => termStore.GetTerm(x)).ToList<Term>();
        }

        /// <summary>
        /// Looks up a term by id string and returns null instead of throwing when the string is not
        /// a GUID or the lookup fails. This lets getFacetTree skip bad ids.
        /// </summary>
        private static Term getTerm(TermStore termStore, string guid)
        {
            try
            {
                return termStore.GetTerm(new Guid(guid));
            }
            catch
            {
                return null;
            }
        }
    }
}

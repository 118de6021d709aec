// Stand-in for SharePoint Server 2013: the search service (Microsoft.Office.Server.Search.*). Queries run over the
// Document elements of the farm data file: free-text words and property restrictions select the documents, whose
// taxonomy managed properties are written in SharePoint's form (GP0|#, GPP|#, GTSet|#, L0|#0).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.StandIn;
using Microsoft.SharePoint.Taxonomy;

namespace Microsoft.Office.Server.Search.Administration
{
    public class SearchQueryAndSiteSettingsServiceProxy : SPServiceProxy
    {
        /// <summary>
        /// This stub always returns a new, empty collection. SharePoint lists the search service's
        /// application proxies here.
        /// </summary>
        public SPServiceApplicationProxyCollection ApplicationProxies { get { return new SPServiceApplicationProxyCollection(); } }
    }

    public class SearchServiceApplicationProxy : SPServiceApplicationProxy
    {
        private readonly LocationConfiguration[] mLocations;

        internal SearchServiceApplicationProxy(Guid id, string displayName, LocationConfiguration[] locations)
        {
            Id = id;
            DisplayName = displayName;
            mLocations = locations;
        }

        public LocationConfiguration[] GetLocationConfigurations(out long lastModifiedTicks, out bool isNull)
        {
            lastModifiedTicks = 0;
            isNull = false;
            return mLocations;
        }
    }

    public class LocationConfiguration
    {
        public string InternalName { get; internal set; }
    }
}

namespace Microsoft.Office.Server.Search.Query
{
    using Microsoft.Office.Server.Search.Administration;

    public class Location
    {
        /// <summary>
        /// This stub ignores both arguments. SharePoint's Location reads the named location's
        /// configuration through the proxy.
        /// </summary>
        public Location(string internalName, SearchServiceApplicationProxy proxy)
        {
            StartItem = 1;
            ItemsPerPage = 10;
            TotalResults = int.MaxValue;
        }

        public int TotalResults { get; set; }
        public int ItemsPerPage { get; set; }
        public int StartItem { get; set; }
        public int ReturnedResults { get; set; }
        /// <summary>
        /// Here, and on KeywordQuery, these two flags are only stored and change no matching. In
        /// SharePoint search they turn on phonetic and stemmed matching.
        /// </summary>
        public bool EnablePhonetic { get; set; }
        public bool EnableStemming { get; set; }
        public StringCollection RequestedProperties { get; set; }
    }

    public class LocationList : List<Location>
    {
    }

    public class QueryManager : List<LocationList>
    {
        public string UserQuery { get; set; }

        /// <summary>A location takes part when the query has anything to search for.</summary>
        public bool IsTriggered(LocationList locations)
        {
            return locations.Count > 0 && !string.IsNullOrWhiteSpace(UserQuery);
        }

        /// <summary>One page of the matching documents of each location, with the requested properties.</summary>
        public XmlDocument GetResults()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement all = doc.CreateElement("All_Results");
            doc.AppendChild(all);
            List<SearchDocument> matches = SearchIndex.Match(UserQuery);
            foreach (Location location in this.SelectMany(x => x))
            {
                int skip = Math.Max(location.StartItem - 1, 0);
                int take = Math.Max(Math.Min(location.ItemsPerPage, location.TotalResults - skip), 0);
                List<SearchDocument> page = matches.Skip(skip).Take(take).ToList();
                location.ReturnedResults = page.Count;
                foreach (SearchDocument d in page)
                {
                    XmlElement result = doc.CreateElement("Result");
                    all.AppendChild(result);
                    List<string> names = new List<string> { "id", "title", "url" };
                    if (location.RequestedProperties != null)
                        names.AddRange(location.RequestedProperties.Cast<string>());
                    foreach (string name in names.Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        XmlElement p = doc.CreateElement(name.ToLowerInvariant());
                        p.InnerText = SearchIndex.Property(d, name) ?? "";
                        result.AppendChild(p);
                    }
                }
            }
            return doc;
        }
    }

    public class KeywordQuery
    {
        /// <summary>
        /// The proxy is ignored. ExecuteQuery reads only QueryText and Refiners, so RowLimit,
        /// StartRow and SourceId have no effect here, unlike in SharePoint.
        /// </summary>
        public KeywordQuery(SearchServiceApplicationProxy proxy) { }
        public int RowLimit { get; set; }
        public int StartRow { get; set; }
        public bool EnablePhonetic { get; set; }
        public bool EnableStemming { get; set; }
        public Guid SourceId { get; set; }
        public string QueryText { get; set; }
        public string Refiners { get; set; }
    }

    public enum KnownTableTypes
    {
        RefinementResults
    }

    public class ResultTable
    {
        public KnownTableTypes TableType { get; internal set; }
        public DataTable Table { get; internal set; }
    }

    public class ResultTableCollection : List<ResultTable>
    {
        public IEnumerable<ResultTable> Filter(string property, object value)
        {
            return this.Where(x => property == "TableType" && x.TableType.Equals(value));
        }
    }

    public class SearchExecutor
    {
        /// <summary>Counts, over the matching documents, the values of each refiner property.</summary>
        public ResultTableCollection ExecuteQuery(KeywordQuery query)
        {
            List<SearchDocument> matches = SearchIndex.Match(query.QueryText);
            DataTable table = new DataTable();
            table.Columns.Add("RefinerName");
            table.Columns.Add("RefinementValue");
            table.Columns.Add("RefinementCount", typeof(long));
            // Options in parentheses after a refiner name, such as filter or sort settings, are
            // cut off and ignored. SharePoint applies them to the refinement values.
            foreach (string refiner in (query.Refiners ?? "").Split(',').Select(x => x.Split('(')[0].Trim()).Where(x => x != ""))
            {
                var counts = matches.SelectMany(d => (SearchIndex.Property(d, refiner) ?? "").Split(';').Where(v => v != "").Distinct())
                    .GroupBy(v => v);
                foreach (var value in counts)
                    table.Rows.Add(refiner, value.Key, (long)value.Count());
            }
            // This stub returns only a RefinementResults table. SharePoint's result also holds a
            // RelevantResults table of the matching items.
            return new ResultTableCollection { new ResultTable { TableType = KnownTableTypes.RefinementResults, Table = table } };
        }
    }

    /// <summary>The stand-in's index: managed properties of the farm's documents and the query matcher.</summary>
    internal static class SearchIndex
    {
        public static string Property(SearchDocument d, string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "id": return d.Id;
                case "title": return d.Title;
                case "url": return d.Url;
                case "owsmetadatafacetinfo":
                case "owstaxidmetadataalltagsinfo":
                    return TaxonomyValue(d.Tags.Values.SelectMany(x => x));
            }
            foreach (SPField field in Farm.Fields)
            {
                if (name.Equals(field.InternalName, StringComparison.OrdinalIgnoreCase)
                    || name.Equals(Farm.ManagedPropertyName(field), StringComparison.OrdinalIgnoreCase))
                    return d.Tags.ContainsKey(field.InternalName) ? TaxonomyValue(d.Tags[field.InternalName]) : "";
            }
            return null;
        }

        private static string TaxonomyValue(IEnumerable<Term> terms)
        {
            List<string> parts = new List<string>();
            foreach (Term t in terms)
            {
                parts.Add("GP0|#" + t.Id);
                parts.Add("L0|#0" + t.Id + "|" + t.Name);
                parts.Add("GTSet|#" + t.TermSet.Id);
                parts.AddRange(TaxonomyField.AncestorsOf(t).Select(p => "GPP|#" + p.Id));
            }
            return string.Join(";", parts.Distinct());
        }

        public static List<SearchDocument> Match(string query)
        {
            List<string> tokens = Tokenize(query ?? "");
            int pos = 0;
            Func<SearchDocument, bool> expr = ParseAnd(tokens, ref pos);
            return expr == null ? new List<SearchDocument>() : Farm.Documents.Where(expr).ToList();
        }

        // and := or+ ; or := factor ("OR" factor)* ; factor := "(" and ")" | word | prop:value
        private static Func<SearchDocument, bool> ParseAnd(List<string> tokens, ref int pos)
        {
            Func<SearchDocument, bool> result = null;
            while (pos < tokens.Count && tokens[pos] != ")")
            {
                if (tokens[pos] == "AND") { pos++; continue; }
                Func<SearchDocument, bool> left = ParseOr(tokens, ref pos);
                Func<SearchDocument, bool> prev = result;
                result = prev == null ? left : d => prev(d) && left(d);
            }
            return result;
        }

        private static Func<SearchDocument, bool> ParseOr(List<string> tokens, ref int pos)
        {
            Func<SearchDocument, bool> result = ParseFactor(tokens, ref pos);
            while (pos + 1 < tokens.Count && tokens[pos] == "OR")
            {
                pos++;
                Func<SearchDocument, bool> left = result, right = ParseFactor(tokens, ref pos);
                result = d => left(d) || right(d);
            }
            return result;
        }

        private static Func<SearchDocument, bool> ParseFactor(List<string> tokens, ref int pos)
        {
            string token = tokens[pos++];
            if (token == "(")
            {
                Func<SearchDocument, bool> inner = ParseAnd(tokens, ref pos) ?? (d => true);
                pos++;
                return inner;
            }
            int colon = token.IndexOf(':');
            if (colon > 0 && !token.StartsWith("\""))
            {
                string name = token.Substring(0, colon), value = Unquote(token.Substring(colon + 1));
                return d =>
                {
                    string v = Property(d, name);
                    return v != null && v.Split(';').Any(x => x.Equals(value, StringComparison.OrdinalIgnoreCase) || (value.Length > 0 && !value.Contains("|#") && x.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0));
                };
            }
            string word = Unquote(token);
            return d => (d.Title + " " + d.Text + " " + string.Join(" ", d.Tags.Values.SelectMany(t => t).SelectMany(t => t.Labels).Select(l => l.Value)))
                .IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string Unquote(string s)
        {
            return s.Length >= 2 && s.StartsWith("\"") && s.EndsWith("\"") ? s.Substring(1, s.Length - 2) : s;
        }

        private static List<string> Tokenize(string query)
        {
            List<string> tokens = new List<string>();
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            foreach (char c in query)
            {
                if (c == '"')
                    quoted = !quoted;
                if (!quoted && (char.IsWhiteSpace(c) || c == '(' || c == ')'))
                {
                    if (current.Length > 0)
                        tokens.Add(current.ToString());
                    current.Clear();
                    if (c != ' ' && !char.IsWhiteSpace(c))
                        tokens.Add(c.ToString());
                    continue;
                }
                current.Append(c);
            }
            if (current.Length > 0)
                tokens.Add(current.ToString());
            return tokens;
        }
    }
}

// Stand-in for SharePoint Server 2013: the in-memory farm that every answer of the stand-in is computed from,
// loaded from the farm data file (format in README) that the host program is given at start.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.SharePoint.Taxonomy;

namespace Microsoft.SharePoint.StandIn
{
    public class SearchDocument
    {
        public string Id, Title, Url, Text;
        public Dictionary<string, List<Term>> Tags = new Dictionary<string, List<Term>>();
    }

    public static class Farm
    {
        public static string SiteUrl, ServerRelativeUrl, UserName;
        public static uint Language, LocaleId;
        public static int[] ClientLanguages;
        public static TermStoreCollection TermStores;
        public static List<SPField> Fields;
        public static List<SearchDocument> Documents;
        public static List<SearchServiceApplicationProxy> SearchProxies;

        public static void Load(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlElement farm = doc.DocumentElement;
            SiteUrl = farm.GetAttribute("siteUrl").TrimEnd('/');
            ServerRelativeUrl = "/" + new Uri(SiteUrl + "/").AbsolutePath.Trim('/');
            Language = uint.Parse(farm.GetAttribute("language"));
            LocaleId = uint.Parse(farm.GetAttribute("localeId"));
            UserName = farm.GetAttribute("user");
            ClientLanguages = farm.GetAttribute("clientLanguages").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();

            TermStores = new TermStoreCollection();
            foreach (XmlElement ts in farm.SelectNodes("TermStore"))
                TermStores.Add(new TermStore(ts));

            Fields = new List<SPField>();
            foreach (XmlElement f in farm.SelectNodes("Field"))
            {
                SPField field = f.HasAttribute("termSetId") ? new TaxonomyField { TermSetId = new Guid(f.GetAttribute("termSetId")), AllowMultipleValues = f.GetAttribute("multi") == "true" } : new SPField();
                field.InternalName = f.GetAttribute("internalName");
                field.Title = f.GetAttribute("title");
                Fields.Add(field);
            }

            Documents = new List<SearchDocument>();
            foreach (XmlElement d in farm.SelectNodes("Document"))
            {
                SearchDocument sd = new SearchDocument { Id = d.GetAttribute("id"), Title = d.GetAttribute("title"), Url = d.GetAttribute("url"), Text = d.GetAttribute("text") };
                foreach (XmlElement tag in d.SelectNodes("Tag"))
                {
                    Term term = FindTerm(new Guid(tag.GetAttribute("term")));
                    if (term == null)
                        throw new XmlException("Document " + sd.Id + " is tagged with an unknown term " + tag.GetAttribute("term"));
                    string field = tag.GetAttribute("field");
                    if (!sd.Tags.ContainsKey(field))
                        sd.Tags[field] = new List<Term>();
                    sd.Tags[field].Add(term);
                }
                Documents.Add(sd);
            }

            SearchProxies = new List<SearchServiceApplicationProxy>();
            foreach (XmlElement p in farm.SelectNodes("SearchProxy"))
                SearchProxies.Add(new SearchServiceApplicationProxy(new Guid(p.GetAttribute("id")), p.GetAttribute("name"),
                    p.SelectNodes("Location").Cast<XmlElement>().Select(l => new LocationConfiguration { InternalName = l.GetAttribute("internalName") }).ToArray()));
        }

        /// <summary>The managed property of a taxonomy field: owstaxId and its internal name without escaped characters.</summary>
        public static string ManagedPropertyName(SPField field)
        {
            return "owstaxId" + System.Text.RegularExpressions.Regex.Replace(field.InternalName, "_x[0-9a-fA-F]{4}_", "");
        }

        public static Term FindTerm(Guid id)
        {
            return TermStores.Select(ts => ts.GetTerm(id)).FirstOrDefault(t => t != null);
        }
    }
}

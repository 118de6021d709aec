/*
 * Reads the result pages of a search for the terms that tag each result. getFacetTerms goes
 * through every Result element of every non-null page once per requested property. It takes the
 * GP0|# ids from that property's ';'-separated value and keeps only the ids that parse as GUIDs
 * and name a term in one of the session's term stores. It then counts those ids per property.
 * displayName gives each property the title of the matching field of the current site's root web.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;

namespace Grasp.ServiceLibrary.Data
{
    /// <summary>The pages of a search's results (QueryManager.GetResults), read for the terms that tag them.</summary>
    public class RefinementResult
    {
        private readonly List<XmlDocument> mResults;

        public RefinementResult(XmlDocument result) : this(new List<XmlDocument> { result })
        {
        }

        public RefinementResult(List<XmlDocument> results)
        {
            mResults = results;
        }

        /// <summary>
        /// Per requested property that tags any result: the terms (GP0|#&lt;guid&gt;) of the term stores that tag
        /// the results, each with its result count and document ids.
        /// </summary>
        public Dictionary<string, Dictionary<string, FacetNode>> getFacetTerms(TaxonomySession session, string[] propertyNames)
        {
            Dictionary<string, Dictionary<string, FacetNode>> result = new Dictionary<string, Dictionary<string, FacetNode>>();
            foreach (string property in propertyNames)
            {
                Dictionary<string, FacetNode> nodes = new Dictionary<string, FacetNode>();
                foreach (XmlElement row in mResults.Where(x => x != null).SelectMany(x => x.GetElementsByTagName("Result").Cast<XmlElement>()))
                {
                    XmlElement id = row["id"];
                    // Element names are compared ignoring case, so a property requested in mixed
                    // case still finds its element.
                    XmlElement value = row.ChildNodes.OfType<XmlElement>().FirstOrDefault(x => x.Name.Equals(property, StringComparison.OrdinalIgnoreCase));
                    if (value == null)
                        continue;

                    // Distinct stops a term that appears twice in one result from counting twice:
                    // "GP0|#a;L0|#0a|X;GP0|#a" yields the single id a.
                    foreach (string guid in value.InnerText.Split(';').Where(x => x.StartsWith("GP0|#")).Select(x => x.Substring(5)).Distinct())
                    {
                        FacetNode node;
                        if (!nodes.TryGetValue(guid, out node))
                        {
                            Guid termId;
                            // A rejected id never enters nodes, so the term stores check it again
                            // in every later result that carries it.
                            if (!Guid.TryParse(guid, out termId) || !session.TermStores.Any(x => x.GetTerm(termId) != null))
                                continue;
                            node = new FacetNode
                            {
                                TermGUID = guid,
                                DocumentIDs = new List<string>(),
                                MetadataPropertyInternal = property,
                                MetadataPropertyInternalUC = property.ToUpperInvariant(),
                                MetadataPropertyDisplay = displayName(property)
                            };
                            nodes.Add(guid, node);
                        }
                        node.Count++;
                        // A result without an id element still counts and adds an empty id, so
                        // Count and DocumentIDs.Count stay equal.
                        node.DocumentIDs.Add(id == null ? "" : id.InnerText);
                    }
                }
                // A property with no accepted term is left out of the result rather than mapped to
                // an empty dictionary.
                if (nodes.Count > 0)
                    result[property] = nodes;
            }
            return result;
        }

        private static string displayName(string property)
        {
            // This needs a SharePoint request context. A field matches if the property equals its
            // internal name, or equals owstaxId plus that name with its _xHHHH_ escapes removed:
            // field My_x0020_Topic matches owstaxIdMyTopic.
            foreach (SPField field in SPContext.Current.Site.RootWeb.Fields)
            {
                if (property.Equals(field.InternalName, StringComparison.OrdinalIgnoreCase)
                    || property.Equals("owstaxId" + FacetNode.convertFieldNameToMMD(field.InternalName), StringComparison.OrdinalIgnoreCase))
                    return field.Title;
            }
            // When no field matches, the property name itself serves as the display name.
            return property;
        }
    }
}

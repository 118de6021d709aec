// Stand-in for SharePoint Server 2013: the Managed Metadata term store (Microsoft.SharePoint.Taxonomy), built from
// the TermStore elements of the farm data file.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using Microsoft.SharePoint.StandIn;
using Microsoft.SharePoint.Taxonomy.Generic;

namespace Microsoft.SharePoint.Taxonomy.Generic
{
    public class TaxonomyItemCollection<T> : Collection<T> where T : TaxonomyItem
    {
    }
}

namespace Microsoft.SharePoint.Taxonomy
{
    public class TaxonomySession
    {
        /// <summary>
        /// The site argument is ignored and every session sees the same term stores from the farm
        /// data, unlike SharePoint, which connects through the site's service application proxies.
        /// </summary>
        public TaxonomySession(SPSite site)
        {
            TermStores = Farm.TermStores;
        }

        public TermStoreCollection TermStores { get; private set; }
    }

    public class TermStoreCollection : TaxonomyItemCollection<TermStore>
    {
    }

    public abstract class TaxonomyItem
    {
        public Guid Id { get; protected set; }
        public virtual string Name { get; protected set; }
    }

    public class TermStore : TaxonomyItem
    {
        internal readonly Dictionary<Guid, Term> mTerms = new Dictionary<Guid, Term>();
        internal readonly Dictionary<Guid, TermSet> mTermSets = new Dictionary<Guid, TermSet>();

        internal TermStore(XmlElement e)
        {
            Id = new Guid(e.GetAttribute("id"));
            Name = e.GetAttribute("name");
            DefaultLanguage = int.Parse(e.GetAttribute("defaultLanguage"));
            Groups = new TaxonomyItemCollection<Group>();
            foreach (XmlElement g in e.SelectNodes("Group"))
                Groups.Add(new Group(this, g));
        }

        public int DefaultLanguage { get; private set; }
        public TaxonomyItemCollection<Group> Groups { get; private set; }

        public TermSet GetTermSet(Guid id)
        {
            TermSet set;
            return mTermSets.TryGetValue(id, out set) ? set : null;
        }

        public Term GetTerm(Guid id)
        {
            Term term;
            return mTerms.TryGetValue(id, out term) ? term : null;
        }

        /// <summary>
        /// trimUnavailable is ignored and a label in any language matches, case-insensitively,
        /// unlike SharePoint, which leaves out terms that are unavailable for tagging when it is
        /// true.
        /// </summary>
        public TaxonomyItemCollection<Term> GetTerms(string termLabel, bool trimUnavailable)
        {
            return Term.WithLabel(mTerms.Values, termLabel);
        }
    }

    public class Group : TaxonomyItem
    {
        internal Group(TermStore store, XmlElement e)
        {
            Id = new Guid(e.GetAttribute("id"));
            Name = e.GetAttribute("name");
            TermStore = store;
            TermSets = new TaxonomyItemCollection<TermSet>();
            foreach (XmlElement s in e.SelectNodes("TermSet"))
                TermSets.Add(new TermSet(this, s));
        }

        public TermStore TermStore { get; private set; }
        public TaxonomyItemCollection<TermSet> TermSets { get; private set; }
    }

    public abstract class TermSetItem : TaxonomyItem
    {
        public TaxonomyItemCollection<Term> Terms { get; protected set; }

        protected void ReadTerms(XmlElement e, TermSet set, Term parent)
        {
            Terms = new TaxonomyItemCollection<Term>();
            foreach (XmlElement t in e.SelectNodes("Term"))
                Terms.Add(new Term(set, parent, t));
        }
    }

    public class TermSet : TermSetItem
    {
        internal TermSet(Group group, XmlElement e)
        {
            Id = new Guid(e.GetAttribute("id"));
            Name = e.GetAttribute("name");
            Group = group;
            TermStore = group.TermStore;
            TermStore.mTermSets[Id] = this;
            ReadTerms(e, this, null);
        }

        public Group Group { get; private set; }
        public TermStore TermStore { get; private set; }

        /// <summary>
        /// trimUnavailable is ignored here as well, so terms unavailable for tagging are still
        /// returned.
        /// </summary>
        public TaxonomyItemCollection<Term> GetTerms(string termLabel, bool trimUnavailable)
        {
            return Term.WithLabel(TermStore.mTerms.Values.Where(x => x.TermSet == this), termLabel);
        }
    }

    public class Term : TermSetItem
    {
        private readonly string mDescription;

        internal Term(TermSet set, Term parent, XmlElement e)
        {
            Id = new Guid(e.GetAttribute("id"));
            TermSet = set;
            Parent = parent;
            mDescription = e.GetAttribute("description");
            Labels = new ReadOnlyCollection<Label>(e.SelectNodes("Label").Cast<XmlElement>().Select(l => new Label
            {
                Value = l.InnerText,
                Language = l.HasAttribute("language") ? int.Parse(l.GetAttribute("language")) : set.TermStore.DefaultLanguage,
                IsDefaultForLanguage = l.GetAttribute("default") == "true"
            }).ToList());
            CustomProperties = e.SelectNodes("Property").Cast<XmlElement>().ToDictionary(p => p.GetAttribute("name"), p => p.InnerText);
            TermStore.mTerms[Id] = this;
            ReadTerms(e, set, this);
        }

        public override string Name
        {
            get { return GetDefaultLabel(TermStore.DefaultLanguage) ?? Labels.First().Value; }
        }

        public Term Parent { get; private set; }
        public TermSet TermSet { get; private set; }
        public TermStore TermStore { get { return TermSet.TermStore; } }
        public ReadOnlyCollection<Label> Labels { get; private set; }
        public IDictionary<string, string> CustomProperties { get; private set; }

        public string GetDefaultLabel(int lcid)
        {
            Label label = Labels.FirstOrDefault(x => x.Language == lcid && x.IsDefaultForLanguage);
            return label == null ? null : label.Value;
        }

        public string GetDescription()
        {
            return mDescription;
        }

        internal static TaxonomyItemCollection<Term> WithLabel(IEnumerable<Term> terms, string termLabel)
        {
            TaxonomyItemCollection<Term> result = new TaxonomyItemCollection<Term>();
            foreach (Term t in terms.Where(x => x.Labels.Any(l => string.Equals(l.Value, termLabel, StringComparison.OrdinalIgnoreCase))))
                result.Add(t);
            return result;
        }
    }

    public class Label
    {
        public string Value { get; internal set; }
        public int Language { get; internal set; }
        public bool IsDefaultForLanguage { get; internal set; }
    }

    public class TaxonomyField : SPField
    {
        public Guid TermSetId { get; internal set; }
        public bool AllowMultipleValues { get; internal set; }

        /// <summary>The ids of the items of the site tagged with the term (and, if asked, with its descendants).</summary>
        public static int[] GetWssIdsOfTerm(SPSite site, Guid termStoreId, Guid termSetId, Guid termId, bool includeDescendants, int limit)
        {
            return Farm.Documents.Where(d => d.Tags.Values.Any(tags => tags.Any(t => t.Id == termId
                    || (includeDescendants && AncestorsOf(t).Any(a => a.Id == termId)))))
                .Select(d => int.Parse(d.Id)).Take(limit).ToArray();
        }

        internal static IEnumerable<Term> AncestorsOf(Term term)
        {
            for (Term p = term.Parent; p != null; p = p.Parent)
                yield return p;
        }
    }
}

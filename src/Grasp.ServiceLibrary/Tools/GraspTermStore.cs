using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;

namespace Grasp.ServiceLibrary.Tools
{
    /// <summary>Searches the terms below a term store, group, term set or term.</summary>
    public static class GraspTermStore
    {
        /// <summary>
        /// The terms below the container whose default label or other labels (synonyms) share a word with the text,
        /// at most limit of them; with showOnlyUsedTerms, only those of them that tag an item of the site.
        /// </summary>
        public static List<MatchingTerm> GetTermsAndSynonyms(TaxonomyItem container, string text, int limit, Tokenizer tokenizer, bool showOnlyUsedTerms)
        {
            string[] words = tokenizer.tokenize(text);
            IEnumerable<Term> found = termsBelow(container).Where(t => t.Labels.Any(x => tokenizer.tokenize(x.Value).Intersect(words).Any())).Take(limit);
            if (showOnlyUsedTerms)
            {
                found = found.Where(t => TaxonomyField.GetWssIdsOfTerm(SPContext.Current.Site, t.TermStore.Id, t.TermSet.Id, t.Id, false, 1).Length > 0);
            }

            List<MatchingTerm> result = new List<MatchingTerm>();
            foreach (Term term in found)
            {
                string uri;
                if (!term.CustomProperties.TryGetValue("uri", out uri))
                    term.CustomProperties.TryGetValue("wssuri", out uri);

                result.Add(new MatchingTerm
                {
                    PreferredLabel = term.Name,
                    AltLabels = term.Labels.Where(x => !x.IsDefaultForLanguage && tokenizer.tokenize(x.Value).Intersect(words).Any()).Select(x => x.Value).Distinct().ToList(),
                    TermGUID = term.Id,
                    TermURI = uri ?? "",
                    TermStoreName = term.TermStore.Name
                });
            }
            return result;
        }

        /// <summary>
        /// The terms below the container with a label in the given language that holds the substring (defaultLabelOnly:
        /// only their default labels are looked at), at most limit of them.
        /// </summary>
        public static List<Term> GetTerms(TaxonomyItem container, string substring, uint lcid, bool defaultLabelOnly, int limit)
        {
            string text = (substring ?? "").Trim();
            return GetTerms(container, lcid, defaultLabelOnly, limit, label => label.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>The same, for the terms with a label in the given language that shares a word with the text.</summary>
        public static List<Term> GetTerms(TaxonomyItem container, string text, uint lcid, bool defaultLabelOnly, int limit, Tokenizer tokenizer)
        {
            string[] words = tokenizer.tokenize(text);
            return GetTerms(container, lcid, defaultLabelOnly, limit, label => tokenizer.tokenize(label).Intersect(words).Any());
        }

        private static List<Term> GetTerms(TaxonomyItem container, uint lcid, bool defaultLabelOnly, int limit, Func<string, bool> matches)
        {
            return termsBelow(container)
                .Where(t => t.Labels.Any(x => x.Language == lcid && (x.IsDefaultForLanguage || !defaultLabelOnly) && matches(x.Value)))
                .Take(limit).ToList();
        }

        /// <summary>Find the root terms of all subtrees of the start term: its child terms.</summary>
        public static List<Guid> getMultiSubtrees(Term term, Action<List<string>> onSubtrees)
        {
            List<Guid> roots = term.Terms.Select(x => x.Id).ToList();
            onSubtrees(roots.Select(x => x.ToString()).ToList());
            return roots;
        }

        private static IEnumerable<Term> termsBelow(TaxonomyItem container)
        {
            if (container is TermStore)
                return ((TermStore)container).Groups.SelectMany(termsBelow);
            if (container is Group)
                return ((Group)container).TermSets.SelectMany(termsBelow);
            if (container is TermSet)
                return ((TermSet)container).Terms.SelectMany(termAndBelow);
            if (container is Term)
                return termAndBelow((Term)container);
            throw new ArgumentException("No term store, group, term set or term was given.");
        }

        private static IEnumerable<Term> termAndBelow(Term term)
        {
            return new[] { term }.Concat(term.Terms.SelectMany(termAndBelow));
        }
    }
}

using System;
using Microsoft.SharePoint.Taxonomy;

namespace Grasp.ServiceLibrary.Tools
{
    /// <summary>
    /// A term's related terms and its further parents (beside Term.Parent) are kept in its custom properties
    /// "related" and "parents", as GUIDs separated by ';'.
    /// </summary>
    public static class TermTools
    {
        public static string[] getRelatedGUIDs(Term term)
        {
            return getGUIDs(term, "related");
        }

        public static string[] getParentGUIDs(Term term)
        {
            return getGUIDs(term, "parents");
        }

        private static string[] getGUIDs(Term term, string property)
        {
            string value;
            if (!term.CustomProperties.TryGetValue(property, out value))
                return new string[0];
            return value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}

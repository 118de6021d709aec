using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Grasp.ServiceLibrary.Data
{
    /// <summary>A term that tags search results of one refiner property, with the number and ids of those results.</summary>
    public class FacetNode
    {
        public string TermGUID { get; set; }
        public int Count { get; set; }
        public List<string> DocumentIDs { get; set; }
        public string MetadataPropertyInternal { get; set; }
        public string MetadataPropertyInternalUC { get; set; }
        public string MetadataPropertyDisplay { get; set; }

        public string printDocumentIDs
        {
            get { return string.Join(",", DocumentIDs); }
        }

        /// <summary>The name part of a taxonomy field's managed property owstaxId&lt;name&gt;: its internal name without escaped characters.</summary>
        public static string convertFieldNameToMMD(string fieldInternalName)
        {
            return Regex.Replace(fieldInternalName, "_x[0-9a-fA-F]{4}_", "");
        }
    }
}

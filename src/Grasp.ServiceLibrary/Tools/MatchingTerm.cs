using System;
using System.Collections.Generic;

namespace Grasp.ServiceLibrary.Tools
{
    /// <summary>A term that matches a search text, with the synonyms that match it.</summary>
    public class MatchingTerm
    {
        public string PreferredLabel { get; set; }
        public List<string> AltLabels { get; set; }
        public Guid TermGUID { get; set; }
        public string TermURI { get; set; }
        public string TermStoreName { get; set; }
    }
}

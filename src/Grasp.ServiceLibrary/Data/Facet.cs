using System.Collections.Generic;
using System.Linq;

namespace Grasp.ServiceLibrary.Data
{
    /// <summary>A refinement selected on the search page: a property, its values and how they join ("and" / "or").</summary>
    public class Facet
    {
        public string PropertyName { get; set; }
        public List<string> Values { get; set; }
        public string Operator { get; set; }

        /// <summary>The refinement as a query restriction of the search service, e.g. (owstaxIdTopic:"GP0|#..." OR ...).</summary>
        public string serialize()
        {
            List<string> restrictions = Values.Select(x => PropertyName + ":\"" + x.Replace("\"", "") + "\"").ToList();
            if (restrictions.Count == 1)
                return restrictions[0];
            return "(" + string.Join(Operator == "or" ? " OR " : " AND ", restrictions) + ")";
        }
    }
}

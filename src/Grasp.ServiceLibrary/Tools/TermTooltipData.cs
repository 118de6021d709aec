/*
 * Holds the fields a term's tooltip shows. The constructor stores each argument as given, and it
 * does not copy the lists, so later changes to those lists show in the object.
 */
using System.Collections.Generic;

namespace Grasp.ServiceLibrary.Tools
{
    /// <summary>What a term's tooltip shows.</summary>
    public class TermTooltipData
    {
        public string termSetName;
        public string groupName;
        public string description;
        public List<string> parentLabels;
        public List<string> otherLabels;

        public TermTooltipData(string termSetName, string groupName, string description, List<string> parentLabels, List<string> otherLabels)
        {
            this.termSetName = termSetName;
            this.groupName = groupName;
            this.description = description;
            this.parentLabels = parentLabels;
            this.otherLabels = otherLabels;
        }
    }
}

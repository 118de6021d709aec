namespace Grasp.ServiceLibrary.Data
{
    /// <summary>Whether a refiner takes one value or several; TreeRefiner writes the name, the AJAX page reads it back.</summary>
    public enum SelectionType
    {
        /// <summary>
        /// getHTMLFacetTree maps only the exact text "DEFAULT" here; every other value in
        /// refinersUsed becomes MULTISELECT.
        /// </summary>
        DEFAULT,
        MULTISELECT
    }
}

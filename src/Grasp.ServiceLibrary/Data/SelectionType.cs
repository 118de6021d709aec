namespace Grasp.ServiceLibrary.Data
{
    /// <summary>
    /// Whether a refiner takes one value or several. The web parts and the AJAX page name the same two choices
    /// differently (SINGLE / DEFAULT, MULTIPLE / MULTI / MULTISELECT); each choice is written as DEFAULT or MULTISELECT.
    /// </summary>
    public sealed class SelectionType
    {
        public static readonly SelectionType DEFAULT = new SelectionType("DEFAULT");
        public static readonly SelectionType MULTISELECT = new SelectionType("MULTISELECT");
        public static readonly SelectionType SINGLE = DEFAULT;
        public static readonly SelectionType MULTIPLE = MULTISELECT;
        public static readonly SelectionType MULTI = MULTISELECT;

        private readonly string mName;

        private SelectionType(string name)
        {
            mName = name;
        }

        public override string ToString()
        {
            return mName;
        }
    }
}

using System.Web.UI;

namespace Grasp.ServiceLibrary.Tools
{
    /// <summary>
    /// Lets every web part bind its plugins and scripts to the jQuery it ships (jquery-2.1.1), while the page keeps
    /// the jQuery it had before. Script includes and blocks render in the order they are registered.
    /// </summary>
    public static class ScriptTools
    {
        /// <summary>Right after the jquery-2.1.1 include: keep it as SEMS_JQUERY and give the page back its former jQuery.</summary>
        public static void noConflict(Page page)
        {
            page.ClientScript.RegisterClientScriptBlock(typeof(ScriptTools), "sems_jquery_noconflict",
                "window.SEMS_JQUERY = window.SEMS_JQUERY || jQuery.noConflict(true);", true);
        }

        /// <summary>Makes SEMS_JQUERY the page's jQuery (also under the given name) for the includes that follow.</summary>
        public static void setJQuery(Page page, string name)
        {
            page.ClientScript.RegisterClientScriptBlock(typeof(ScriptTools), "sems_set_" + name,
                "window.SEMS_SAVED_JQUERY = [window.jQuery, window.$]; window.jQuery = window.$ = window." + name + " = window.SEMS_JQUERY;", true);
        }

        /// <summary>Gives the page back the jQuery it had before setJQuery.</summary>
        public static void unsetjQuery(Page page, string name)
        {
            page.ClientScript.RegisterClientScriptBlock(typeof(ScriptTools), "sems_unset_" + name,
                "window.jQuery = window.SEMS_SAVED_JQUERY[0]; window.$ = window.SEMS_SAVED_JQUERY[1];", true);
        }
    }
}

/*
 * Builds a JavaScript object of localized UI strings and registers it on a page as a single script
 * block. addLanguageConstants collects six resource ids through addLangConstant, which looks each
 * one up in the SemanticSearchJSResources resources for the current web's language, then writes
 * the pairs as properties of SEMANTICSEARCH.lang.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using System.Web.UI;


namespace SemanticSearch
{
    public class SemsLanguage
    {
        public static void addLanguageConstants(System.Web.UI.Page page)
        {
            Dictionary<String, String> langMap = new Dictionary<string, string>();

            #region search ids

            addLangConstant(langMap, "sems_synonyms");
            addLangConstant(langMap, "sems_parent_terms");
            addLangConstant(langMap, "sems_synonym");
            addLangConstant(langMap, "sems_parent_term");
            addLangConstant(langMap, "sems_termset");
            addLangConstant(langMap, "sems_group");

            #endregion

            List<string> elems = new List<string>();
            foreach (String key in langMap.Keys)
            {
                // The key is written without quotes, so each id must be a valid JavaScript
                // identifier; only the value is escaped, e.g. a value of say "hi" becomes "say
                // \"hi\"" and newlines are dropped.
                elems.Add(key + " : \"" + langMap[key].Replace("\"", "\\\"").Replace("\n", "") + "\"");
            }

            String script = @"<script type=""text/javascript"">
                    var SEMANTICSEARCH;
                    SEMANTICSEARCH = SEMANTICSEARCH || {};
                    SEMANTICSEARCH.lang = {
                        " + String.Join(",\n", elems.ToArray()) + @" }; </script>";

            // The type and key pair lets ASP.NET skip a second block with the same key on the same
            // page.
            page.ClientScript.RegisterClientScriptBlock(page.GetType(), "semanticsearch_global_lang", script);
        }

        private static void addLangConstant(Dictionary<String, String> langMap, String id)
        {
            // Dictionary.Add throws if the same id is added twice.
            langMap.Add(id, SPUtility.GetLocalizedString("$Resources:" + id, "SemanticSearchJSResources", SPContext.Current.Web.Language));
        }

    }
}

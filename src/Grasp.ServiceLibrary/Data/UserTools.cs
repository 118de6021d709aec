using Grasp.ServiceLibrary.Tools;
using Microsoft.SharePoint;
using System;

namespace Grasp.ServiceLibrary.Data
{
    public static class UserTools
    {
        /// <summary>
        /// Replaces the query variables of a configured query text that the server knows ({User}, {User.Name},
        /// {Site}, {Site.URL}, {SiteCollection}, {SiteCollection.URL}); {searchboxquery} is kept for the AJAX call.
        /// </summary>
        public static string replaceQueryVariables(string query)
        {
            string result = query ?? "";
            SPContext context = SPContext.Current;
            string[,] variables = {
                { "{User.Name}", context.Web.CurrentUser.Name }, { "{User}", context.Web.CurrentUser.Name },
                { "{Site.URL}", context.Web.Url }, { "{Site}", context.Web.Url },
                { "{SiteCollection.URL}", context.Site.Url }, { "{SiteCollection}", context.Site.Url }
            };
            for (int i = 0; i < variables.GetLength(0); i++)
            {
                result = result.Replace(variables[i, 0], variables[i, 1], StringComparison.OrdinalIgnoreCase);
            }
            return result;
        }
    }
}

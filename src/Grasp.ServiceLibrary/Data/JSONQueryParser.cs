/*
 * Turns the URL fragment of a search page into Facet objects. The fragment is URL-decoded, and the
 * JSON from its first '{' on is parsed. Each entry of the "r" array then gives one facet: its
 * property from n, its operator from o (default "and", lower-cased) and its values from t, which
 * decodeToken unquotes or reads from hex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Grasp.ServiceLibrary.Data
{
    /// <summary>Reads the refinements of a SharePoint 2013 search page's URL fragment (#Default={"k":...,"r":[...]}).</summary>
    public static class JSONQueryParser
    {
        public static List<Facet> parseJSON(string fragment)
        {
            // TrimStart drops every leading '#', and UrlDecode also turns '+' into a space before
            // the JSON is parsed.
            string json = HttpUtility.UrlDecode(fragment.TrimStart('#'));
            int start = json.IndexOf('{');
            List<Facet> result = new List<Facet>();
            // A fragment without '{', such as an empty one, gives an empty list instead of a parse
            // error.
            if (start < 0)
                return result;

            JToken refiners = JObject.Parse(json.Substring(start))["r"];
            if (refiners == null)
                return result;

            foreach (JToken refiner in refiners)
            {
                result.Add(new Facet
                {
                    PropertyName = (string)refiner["n"],
                    Operator = ((string)refiner["o"] ?? "and").ToLowerInvariant(),
                    Values = refiner["t"].Select(x => decodeToken((string)x)).ToList()
                });
            }
            return result;
        }

        /// <summary>A token is a quoted value, or "ǂǂ" and the hex of the value's UTF-8 bytes, as SharePoint writes it.</summary>
        private static string decodeToken(string token)
        {
            string value = token.Trim('"');
            if (!value.StartsWith("ǂǂ"))
                return value;
            string hex = value.Substring(2);
            // Each pair of hex digits gives one byte, so "ǂǂ4142" gives the bytes 0x41 0x42 and
            // the value "AB". The integer division drops an odd trailing digit.
            byte[] bytes = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            return Encoding.UTF8.GetString(bytes);
        }
    }
}

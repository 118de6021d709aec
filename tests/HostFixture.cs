/*
 * Starts the host program under mono on a free loopback port, with the built site and a farm data
 * file, and drives it over HTTP as a browser would. Page fetches the search page, Post reads a
 * tool pane's form, changes fields and submits it, and Call posts JSON to the AJAX page's web
 * methods. Subclasses pick other farm files, and the collection definition lets test classes share
 * one host on the default farm. The host is started in the constructor and killed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SemanticSearch.Tests
{
    /// <summary>Runs the host program on the built site with a farm data file (by default the tests' farm), and talks to it as a browser does.</summary>
    public class HostFixture : IDisposable
    {
        private readonly Process mHost;
        /// <summary>
        /// Redirects are not followed so that Post can see the redirect that follows OK and fetch
        /// the page itself.
        /// </summary>
        private readonly HttpClient mClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        public readonly string Root;

        public HostFixture() : this("tests/farm.xml")
        {
        }

        protected HostFixture(string farm)
        {
            // The repository root is taken as two directories above the folder of the test
            // assembly.
            string repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(HostFixture).Assembly.Location), "..", ".."));
            // Binding to port 0 lets the system pick a free port; the listener is stopped again so
            // the host can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Root = "http://127.0.0.1:" + port;
            // The host gets the site folder, the farm file (relative to the repository) and the
            // port as its three arguments.
            mHost = Process.Start(new ProcessStartInfo("mono", string.Join(" ", Path.Combine(repo, "site/bin/SemanticSearchHost.exe"), Path.Combine(repo, "site"), Path.Combine(repo, farm), port))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the host writes its first output line, so no request is sent before
            // then.
            mHost.StandardOutput.ReadLine();
            // The rest of the output is drained on a background thread so the redirected pipe
            // cannot fill and stall the host, and the thread does not keep the test run alive.
            new Thread(() => mHost.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            mHost.Kill();
        }

        /// <summary>Posts the arguments as JSON to the AJAX page's web method; returns its answer (d).</summary>
        public string Call(string method, object args)
        {
            StringContent body = new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8, "application/json");
            HttpResponseMessage response = mClient.PostAsync(Root + "/sites/test/_layouts/15/SemanticSearch/SemanticSearchAjax.aspx/" + method, body).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Web method answers come wrapped in a JSON object whose "d" member carries the string
            // result.
            return (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["d"];
        }

        public HttpStatusCode Status(string path)
        {
            return mClient.GetAsync(Root + path).Result.StatusCode;
        }

        public string Page(string query)
        {
            HttpResponseMessage response = mClient.GetAsync(Root + "/_layouts/OSSSearchResults.aspx?" + query).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Opens the web part's tool pane, posts its form with the given fields changed (by the end of their names;
        /// null unchecks or leaves out), and returns the answer: the tool pane again, or the page after OK.
        /// </summary>
        public string Post(string webPart, Dictionary<string, string> changes, bool ok = true)
        {
            string html = Page("edit=" + webPart);
            Dictionary<string, string> form = ReadForm(html);
            foreach (KeyValuePair<string, string> change in changes)
            {
                // The first name attribute on the pane that ends with the key is used, so a short
                // key such as "group" must not also end an earlier field's name; First throws if
                // nothing matches.
                string name = Regex.Matches(html, "name=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).First(n => n.EndsWith(change.Key));
                // A field left out of the post is how a browser sends an unchecked checkbox.
                if (change.Value == null)
                    form.Remove(name);
                else
                    form[name] = change.Value;
            }
            // Without ToolPaneOK the post acts as a postback and the tool pane comes back, which
            // is how tests see lists refreshed after a choice.
            if (ok)
                form["ToolPaneOK"] = "OK";
            HttpResponseMessage response = mClient.PostAsync(Root + "/_layouts/OSSSearchResults.aspx?edit=" + webPart, new FormUrlEncodedContent(form)).Result;
            // After OK the host redirects; the search page with an empty query is then fetched so
            // its web parts show the new settings.
            if (response.StatusCode == HttpStatusCode.Redirect)
                return Page("k=");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Rebuilds the values a browser would submit for the pane's form. Inputs are matched only
        /// when type comes before name. Hidden and text fields post their decoded value, or an
        /// empty string if they have none. A checkbox posts "on" only when it is checked, textareas
        /// post their decoded content, and a select posts its option marked selected, falling back
        /// to the first option.
        /// </summary>
        private static Dictionary<string, string> ReadForm(string html)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(html, "<input type=[\"'](hidden|text|checkbox)[\"'] name=\"([^\"]+)\"[^>]*>"))
            {
                Match value = Regex.Match(input.Value, "value=\"([^\"]*)\"");
                if (input.Groups[1].Value != "checkbox")
                    form[input.Groups[2].Value] = value.Success ? HttpUtility.HtmlDecode(value.Groups[1].Value) : "";
                else if (input.Value.Contains("checked=\"true\""))
                    form[input.Groups[2].Value] = "on";
            }
            foreach (Match area in Regex.Matches(html, "<textarea[^>]*name=\"([^\"]+)\"[^>]*>([^<]*)</textarea>"))
                form[area.Groups[1].Value] = HttpUtility.HtmlDecode(area.Groups[2].Value);
            foreach (Match select in Regex.Matches(html, "<select name=\"([^\"]+)\".*?</select>", RegexOptions.Singleline))
            {
                MatchCollection options = Regex.Matches(select.Value, "<option[^>]*value=\"([^\"]*)\"([^>]*)>");
                Match chosen = options.Cast<Match>().FirstOrDefault(o => o.Groups[2].Value.Contains("selected")) ?? options.Cast<Match>().FirstOrDefault();
                // A select with no options is left out of the form.
                if (chosen != null)
                    form[select.Groups[1].Value] = HttpUtility.HtmlDecode(chosen.Groups[1].Value);
            }
            return form;
        }
    }

    /// <summary>
    /// Host on the farm whose site collection is at the root.
    /// </summary>
    public class RootSiteHostFixture : HostFixture
    {
        public RootSiteHostFixture() : base("tests/farm-root.xml")
        {
        }
    }

    /// <summary>
    /// Host on the farm that has no term store.
    /// </summary>
    public class NoTermStoreHostFixture : HostFixture
    {
        public NoTermStoreHostFixture() : base("tests/farm-nostore.xml")
        {
        }
    }

    /// <summary>
    /// Test classes marked with the "host" collection share a single host on the default farm,
    /// started once for all of them.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}

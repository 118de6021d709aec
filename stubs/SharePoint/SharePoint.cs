// Stand-in for SharePoint Server 2013: site, web, user and field objects (Microsoft.SharePoint), the localized
// resource lookup (Microsoft.SharePoint.Utilities) and the farm's service proxies (Microsoft.SharePoint.Administration).
// Every value comes from the farm data file (Microsoft.SharePoint.StandIn.Farm).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using Microsoft.SharePoint.StandIn;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        private SPContext()
        {
            Site = new SPSite(Farm.SiteUrl);
            Web = Site.RootWeb;
            RegionalSettings = new SPRegionalSettings { LocaleId = Farm.LocaleId };
        }

        public static SPContext Current
        {
            get
            {
                // The site is always built from the farm data's site URL, whatever the request
                // URL, unlike SharePoint, which resolves the current site from the request.
                HttpContext http = HttpContext.Current;
                if (http == null)
                    return null;
                if (http.Items["SPContext"] == null)
                    http.Items["SPContext"] = new SPContext();
                return (SPContext)http.Items["SPContext"];
            }
        }

        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
        public SPRegionalSettings RegionalSettings { get; private set; }
    }

    public class SPSite
    {
        /// <summary>
        /// Any URL is accepted here and the server-relative URL always comes from the farm data,
        /// unlike SharePoint, which throws FileNotFoundException when no site exists at the URL.
        /// </summary>
        public SPSite(string url)
        {
            Url = url;
            ServerRelativeUrl = Farm.ServerRelativeUrl;
            RootWeb = new SPWeb(this);
        }

        public string Url { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public SPWeb RootWeb { get; private set; }
    }

    public class SPWeb
    {
        internal SPWeb(SPSite site)
        {
            Url = site.Url;
            Language = Farm.Language;
            Fields = new SPFieldCollection();
            CurrentUser = new SPUser { Name = Farm.UserName, LanguageSettings = new SPLanguageSettings() };
        }

        public string Url { get; private set; }
        public uint Language { get; private set; }
        public SPFieldCollection Fields { get; private set; }
        public SPUser CurrentUser { get; private set; }
    }

    public class SPUser
    {
        public string Name { get; internal set; }
        public SPLanguageSettings LanguageSettings { get; internal set; }
    }

    public class SPLanguageSettings
    {
        public SPLanguageCollection ClientLanguages { get { return new SPLanguageCollection(Farm.ClientLanguages.Select(x => new SPLanguage { LCID = x }).ToList()); } }
    }

    public class SPLanguage
    {
        public int LCID { get; internal set; }
    }

    public class SPLanguageCollection : IEnumerable<SPLanguage>
    {
        private readonly List<SPLanguage> mLanguages;
        internal SPLanguageCollection(List<SPLanguage> languages) { mLanguages = languages; }
        public int Count { get { return mLanguages.Count; } }
        public SPLanguage this[int index] { get { return mLanguages[index]; } }
        public IEnumerator<SPLanguage> GetEnumerator() { return mLanguages.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPRegionalSettings
    {
        public uint LocaleId { get; internal set; }
    }

    public class SPField
    {
        public string InternalName { get; internal set; }
        public string Title { get; internal set; }
    }

    public class SPFieldCollection : IEnumerable<SPField>
    {
        public IEnumerator<SPField> GetEnumerator() { return Farm.Fields.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        /// <summary>Reads "$Resources:key" from the site's Resources/&lt;file&gt;.resx.</summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            const string prefix = "$Resources:";
            if (!source.StartsWith(prefix))
                return source;
            string key = source.Substring(prefix.Length);
            XmlDocument resx = new XmlDocument();
            resx.Load(Path.Combine(HttpRuntime.AppDomainAppPath, "Resources", defaultResourceFile + ".resx"));
            XmlNode value = resx.SelectSingleNode("/root/data[@name='" + key + "']/value");
            return value == null ? source : value.InnerText;
        }
    }

    public static class SPEncode
    {
        public static string HtmlEncode(string value)
        {
            return HttpUtility.HtmlEncode(value);
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    using Microsoft.Office.Server.Search.Administration;

    public class SPFarm
    {
        public static SPFarm Local { get { return new SPFarm(); } }
        public SPServiceProxyCollection ServiceProxies { get { return new SPServiceProxyCollection(); } }
    }

    public abstract class SPServiceProxy
    {
    }

    public class SPServiceProxyCollection
    {
        /// <summary>
        /// T is ignored: this always creates a search query proxy, so any other T yields null,
        /// unlike SharePoint, which looks up the farm's registered proxy of type T.
        /// </summary>
        public T GetValue<T>() where T : SPServiceProxy
        {
            return new SearchQueryAndSiteSettingsServiceProxy() as T;
        }
    }

    public class SPServiceApplicationProxy
    {
        public Guid Id { get; protected set; }
        public string DisplayName { get; protected set; }
        public string TypeName { get { return GetType().Name; } }
        public override string ToString() { return DisplayName; }
    }

    public class SPServiceApplicationProxyCollection : IEnumerable<SPServiceApplicationProxy>
    {
        public IEnumerator<SPServiceApplicationProxy> GetEnumerator() { return Farm.SearchProxies.Cast<SPServiceApplicationProxy>().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

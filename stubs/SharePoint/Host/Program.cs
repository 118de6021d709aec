// Stand-in for SharePoint Server 2013: the host program. It serves the site folder through ASP.NET on 127.0.0.1,
// with SPContext set up from the farm data file, and maps "<site path>/_layouts/" to "/_layouts/" as SharePoint does.
// Usage: mono SemanticSearchHost.exe <site folder> <farm data file> <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.Hosting;

namespace SemanticSearchHost
{
    public static class Program
    {
        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>
        {
            { ".js", "application/javascript" }, { ".css", "text/css" }, { ".gif", "image/gif" }, { ".png", "image/png" }, { ".html", "text/html" }
        };

        public static void Main(string[] args)
        {
            string site = Path.GetFullPath(args[0]);
            HostProxy proxy = (HostProxy)ApplicationHost.CreateApplicationHost(typeof(HostProxy), "/", site);
            string sitePath = proxy.LoadFarm(Path.GetFullPath(args[1])).TrimEnd('/');

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[2] + "/");
            listener.Start();
            Console.WriteLine("Serving " + site + " on http://127.0.0.1:" + args[2] + "/_layouts/OSSSearchResults.aspx");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context, site, sitePath, proxy));
            }
        }

        private static void Handle(HttpListenerContext context, string site, string sitePath, HostProxy proxy)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (path.StartsWith(sitePath + "/_layouts/", StringComparison.OrdinalIgnoreCase))
                    path = path.Substring(sitePath.Length);
                if (path == "/")
                    path = "/_layouts/OSSSearchResults.aspx";

                string file = Path.Combine(site, Uri.UnescapeDataString(path).TrimStart('/'));
                string extension = Path.GetExtension(file).ToLowerInvariant();
                if (ContentTypes.ContainsKey(extension))
                {
                    if (File.Exists(file))
                    {
                        response.ContentType = ContentTypes[extension];
                        byte[] content = File.ReadAllBytes(file);
                        response.OutputStream.Write(content, 0, content.Length);
                    }
                    else
                    {
                        response.StatusCode = 404;
                    }
                    return;
                }

                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                HostResponse answer = proxy.Process(context.Request.HttpMethod, path, context.Request.Url.Query.TrimStart('?'), context.Request.ContentType, body.ToArray());
                response.StatusCode = answer.Status;
                foreach (string[] header in answer.Headers)
                {
                    if (header[0] == "Content-Length" || header[0] == "Transfer-Encoding")
                        continue;
                    if (header[0] == "Content-Type")
                        response.ContentType = header[1].StartsWith("text/") && !header[1].Contains("charset") ? header[1] + "; charset=utf-8" : header[1];
                    else
                        response.AddHeader(header[0], header[1]);
                }
                response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }
    }
}

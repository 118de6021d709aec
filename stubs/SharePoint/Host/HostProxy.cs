// Stand-in for SharePoint Server 2013: the host program's side in the ASP.NET application domain. It loads the farm
// and hands each request to HttpRuntime through a worker request that passes verb, Content-Type and body.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace SemanticSearchHost
{
    [Serializable]
    public class HostResponse
    {
        public int Status = 200;
        public List<string[]> Headers = new List<string[]>();
        public byte[] Body;
    }

    public class HostProxy : MarshalByRefObject
    {
        /// <summary>
        /// Returning null gives the proxy an infinite lease. MarshalByRefObject's default lease
        /// would let the remoted object be collected after a time without calls, and the host's
        /// listener loop keeps calling it for as long as it runs.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>Loads the farm; returns its site's server-relative URL.</summary>
        public string LoadFarm(string path)
        {
            Microsoft.SharePoint.StandIn.Farm.Load(path);
            Trace.Listeners.Add(new ConsoleTraceListener());
            return Microsoft.SharePoint.StandIn.Farm.ServerRelativeUrl;
        }

        public HostResponse Process(string verb, string path, string query, string contentType, byte[] body)
        {
            HostWorkerRequest request = new HostWorkerRequest(verb, path, query, contentType, body);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne();
            request.Response.Body = request.Output.ToArray();
            return request.Response;
        }
    }

    public class HostWorkerRequest : SimpleWorkerRequest
    {
        private readonly string mVerb, mPath, mFilePath, mQuery, mContentType;
        private readonly byte[] mBody;
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public readonly MemoryStream Output = new MemoryStream();
        public readonly HostResponse Response = new HostResponse();

        public HostWorkerRequest(string verb, string path, string query, string contentType, byte[] body)
            : base(path.TrimStart('/'), query, TextWriter.Null)
        {
            mVerb = verb;
            mPath = path;
            int aspx = path.IndexOf(".aspx", StringComparison.OrdinalIgnoreCase);
            mFilePath = aspx < 0 ? path : path.Substring(0, aspx + 5);
            mQuery = query;
            mContentType = contentType;
            mBody = body;
        }

        /// <summary>
        /// Reports the verb it was given, where SimpleWorkerRequest itself always reports GET.
        /// </summary>
        public override string GetHttpVerbName() { return mVerb; }
        public override string GetUriPath() { return mPath; }
        public override string GetFilePath() { return mFilePath; }
        public override string GetPathInfo() { return mPath.Substring(mFilePath.Length); }
        public override string GetRawUrl() { return mQuery == "" ? mPath : mPath + "?" + mQuery; }
        public override string GetQueryString() { return mQuery; }
        public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, mFilePath.TrimStart('/')); }
        public override byte[] GetPreloadedEntityBody() { return mBody; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int GetTotalEntityBodyLength() { return mBody.Length; }
        public override int GetPreloadedEntityBodyLength() { return mBody.Length; }

        public override string GetKnownRequestHeader(int index)
        {
            if (index == HeaderContentType)
                return mContentType;
            if (index == HeaderContentLength)
                return mBody.Length.ToString();
            return base.GetKnownRequestHeader(index);
        }

        public override void SendStatus(int statusCode, string statusDescription) { Response.Status = statusCode; }
        public override void SendKnownResponseHeader(int index, string value) { Response.Headers.Add(new[] { GetKnownResponseHeaderName(index), value }); }
        public override void SendUnknownResponseHeader(string name, string value) { Response.Headers.Add(new[] { name, value }); }
        public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            byte[] content = File.ReadAllBytes(filename);
            Output.Write(content, (int)offset, length < 0 ? content.Length - (int)offset : (int)length);
        }

        public override void EndOfRequest() { Done.Set(); }
    }
}

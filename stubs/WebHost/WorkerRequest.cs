// Stands in for IIS's side of an ASP.NET request: one HttpListener request and its response.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
    /// <summary>
    /// Passes one HttpListener request to ASP.NET and its answer back.
    /// </summary>
    public class WorkerRequest : SimpleWorkerRequest
    {
        private readonly HttpListenerContext m_Context;
        private readonly byte[] m_Body;

        public WorkerRequest(HttpListenerContext context) : base(context.Request.Url.LocalPath, context.Request.Url.Query.TrimStart('?'), TextWriter.Null)
        {
            m_Context = context;
            var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            m_Body = body.ToArray();
        }

        private HttpListenerRequest Request => m_Context.Request;

        private HttpListenerResponse Response => m_Context.Response;

        public override string GetUriPath() => Request.Url.LocalPath;

        public override string GetFilePath() => Request.Url.LocalPath;

        /// <summary>
        /// Path info is always empty in this stub, so a URL such as /page.aspx/extra is not split
        /// into a file path and path info the way IIS splits it.
        /// </summary>
        public override string GetPathInfo() => "";

        public override string GetQueryString() => Request.Url.Query.TrimStart('?');

        public override string GetRawUrl() => Request.RawUrl;

        public override string GetHttpVerbName() => Request.HttpMethod;

        public override string GetServerName() => Request.Url.Host;

        public override string GetRemoteAddress() => Request.RemoteEndPoint.Address.ToString();

        public override int GetLocalPort() => Request.Url.Port;

        public override string GetKnownRequestHeader(int index) => Request.Headers[GetKnownRequestHeaderName(index)];

        public override string GetUnknownRequestHeader(string name) => Request.Headers[name];

        public override string[][] GetUnknownRequestHeaders()
        {
            return Request.Headers.AllKeys.Where(k => GetKnownRequestHeaderIndex(k) < 0).Select(k => new[] { k, Request.Headers[k] }).ToArray();
        }

        public override byte[] GetPreloadedEntityBody() => m_Body;

        public override bool IsEntireEntityBodyIsPreloaded() => true;

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Response.StatusCode = statusCode;
            Response.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                Response.ContentLength64 = long.Parse(value);
            }
            else
            {
                Response.Headers.Add(name, value);
            }
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            Response.OutputStream.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename))
            {
                file.Position = offset;
                var data = new byte[length < 0 ? file.Length - offset : length];
                file.Read(data, 0, data.Length);
                SendResponseFromMemory(data, data.Length);
            }
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            // A file handle is refused with NotSupportedException here, whereas IIS sends the
            // file's bytes from the handle.
            throw new NotSupportedException();
        }

        public override void FlushResponse(bool finalFlush)
        {
        }

        public override void EndOfRequest()
        {
            Response.Close();
        }
    }
}

// Stand-in for Microsoft.Owin.Host.SystemWeb's OWIN environment over an ASP.NET request (the package is not served here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Web;

namespace Microsoft.Owin.Host.SystemWeb
{
    /// <summary>
    /// The OWIN environment of one ASP.NET request: the status code and the user read and write
    /// through to the request; response headers go to the response when its headers are sent.
    /// </summary>
    internal class OwinEnvironment : IDictionary<string, object>
    {
        private const string StatusKey = "owin.ResponseStatusCode";
        private const string UserKey = "server.User";
        private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        private readonly Dictionary<string, string[]> m_ResponseHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        private readonly HttpContext m_Context;

        public OwinEnvironment(HttpContext context)
        {
            m_Context = context;
            var request = context.Request;
            // The library's host supplies every key OWIN requires, but this stub sets no
            // owin.RequestBody, owin.ResponseBody, owin.CallCancelled or owin.Version.
            m_Values["owin.RequestMethod"] = request.HttpMethod;
            m_Values["owin.RequestScheme"] = request.Url.Scheme;
            m_Values["owin.RequestPathBase"] = request.ApplicationPath.TrimEnd('/');
            m_Values["owin.RequestPath"] = request.AppRelativeCurrentExecutionFilePath.Substring(1) + request.PathInfo;
            m_Values["owin.RequestQueryString"] = request.Url.Query.TrimStart('?');
            m_Values["owin.RequestHeaders"] = request.Headers.AllKeys.ToDictionary(k => k, k => request.Headers.GetValues(k), StringComparer.OrdinalIgnoreCase);
            m_Values["owin.ResponseHeaders"] = m_ResponseHeaders;
            m_Values["System.Web.HttpContextBase"] = new HttpContextWrapper(context);
            m_Values[StatusKey] = null;
            m_Values[UserKey] = null;
        }

        /// <summary>
        /// Adds the response headers that the middlewares set to the ASP.NET response.
        /// </summary>
        public void SendHeaders()
        {
            // The library's host writes response headers straight to the ASP.NET response, but
            // here they reach it only when SendHeaders runs, and headers set after that wait for
            // another call.
            foreach (var header in m_ResponseHeaders)
            {
                foreach (var value in header.Value)
                {
                    m_Context.Response.AppendHeader(header.Key, value);
                }
            }

            m_ResponseHeaders.Clear();
        }

        public object this[string key]
        {
            get
            {
                TryGetValue(key, out var value);
                return value;
            }
            set
            {
                if (key == StatusKey)
                {
                    m_Context.Response.StatusCode = (int)value;
                }
                else if (key == UserKey)
                {
                    m_Context.User = (IPrincipal)value;
                    Thread.CurrentPrincipal = (IPrincipal)value;
                }

                m_Values[key] = value;
            }
        }

        public bool TryGetValue(string key, out object value)
        {
            if (key == StatusKey)
            {
                value = m_Context.Response.StatusCode;
                return true;
            }

            if (key == UserKey)
            {
                value = m_Context.User;
                return true;
            }

            return m_Values.TryGetValue(key, out value);
        }

        private ICollection<KeyValuePair<string, object>> Pairs => m_Values;

        public ICollection<string> Keys => m_Values.Keys;

        public ICollection<object> Values => m_Values.Values;

        public int Count => m_Values.Count;

        public bool IsReadOnly => false;

        public void Add(string key, object value) => this[key] = value;

        public void Add(KeyValuePair<string, object> item) => this[item.Key] = item.Value;

        public bool ContainsKey(string key) => m_Values.ContainsKey(key);

        public bool Contains(KeyValuePair<string, object> item) => Pairs.Contains(item);

        public bool Remove(string key) => m_Values.Remove(key);

        public bool Remove(KeyValuePair<string, object> item) => Pairs.Remove(item);

        public void Clear() => m_Values.Clear();

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => Pairs.CopyTo(array, arrayIndex);

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => m_Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => m_Values.GetEnumerator();
    }
}

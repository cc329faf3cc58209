// Stand-in for Microsoft.Owin.Host.SystemWeb's GetOwinContext extensions (the package is not served here).
using System.Collections.Generic;
using Microsoft.Owin;

namespace System.Web
{
    /// <summary>
    /// Gives the OWIN context of the request that the OWIN module runs.
    /// </summary>
    public static class HttpContextBaseExtensions
    {
        /// <summary>
        /// Key under which the module keeps the OWIN environment in HttpContext.Items.
        /// </summary>
        public const string EnvironmentKey = "owin.Environment";

        public static IOwinContext GetOwinContext(this HttpContextBase context)
        {
            return new OwinContext((IDictionary<string, object>)context.Items[EnvironmentKey]);
        }

        public static IOwinContext GetOwinContext(this HttpRequestBase request)
        {
            return request.RequestContext.HttpContext.GetOwinContext();
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Security.Claims;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.SessionState;
using Infiniti.MvcControllers;
using Microsoft.Owin;

namespace Security.Tests
{
    /// <summary>
    /// A request handled in this process, as the web application's pipeline hands it on: the
    /// current HttpContext, its OWIN environment and, for a signed-in user, the principal.
    /// </summary>
    public static class InProcess
    {
        /// <summary>
        /// A request of that path and query, or of the worker request when one is given (it maps
        /// virtual paths to files).
        /// </summary>
        public static HttpContext Request(string pathAndQuery, string cookies = "", ClaimsIdentity user = null, HttpWorkerRequest worker = null)
        {
            var url = new Uri(new Uri("http://localhost/"), pathAndQuery);
            var context = worker != null ? new HttpContext(worker)
                : new HttpContext(new HttpRequest("", url.GetLeftPart(UriPartial.Path), url.Query.TrimStart('?')), new HttpResponse(new StringWriter()));
            foreach (var pair in cookies.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                context.Request.Cookies.Add(new HttpCookie(parts[0].Trim(), parts[1]));
            }
            context.Items[HttpContextBaseExtensions.EnvironmentKey] = new Dictionary<string, object>
            {
                ["System.Web.HttpContextBase"] = new HttpContextWrapper(context),
                ["owin.RequestHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase),
                ["owin.ResponseHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase),
            };
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("s", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            context.User = new ClaimsPrincipal(user ?? new ClaimsIdentity());
            Thread.CurrentPrincipal = context.User;
            // The slot that HttpContext.Current reads, kept across awaits as the web host keeps it.
            CallContext.LogicalSetData("c", context);
            return context;
        }

        public static AccountController Controller(HttpContext context)
        {
            var controller = new AccountController();
            controller.ControllerContext = new ControllerContext(new HttpContextWrapper(context), new RouteData(), controller);
            controller.Url = new UrlHelper(controller.ControllerContext.RequestContext, new RouteCollection());
            return controller;
        }

        /// <summary>
        /// The identity that the request signed in, if any.
        /// </summary>
        public static ClaimsIdentity SignedIn(HttpContext context)
        {
            return new OwinContext((IDictionary<string, object>)context.Items[HttpContextBaseExtensions.EnvironmentKey])
                .Authentication.AuthenticationResponseGrant?.Identity;
        }
    }
}

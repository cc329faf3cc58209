/*
 * Turns an anti-forgery token failure during an MVC action into a redirect and leaves every other
 * exception to the standard HandleErrorAttribute handling. Signed-in users go to the ReturnUrl
 * from the request if it is local, or else to the configured default page. Anonymous users are
 * redirected back to the URL they requested.
 */
using System;
using System.Web.Mvc;

namespace Infiniti.MvcControllers
{
    public class RedirectOnTokenError : HandleErrorAttribute
    {
        public override void OnException(ExceptionContext filterContext)
        {
            var httpAntiForgeryException = filterContext.Exception as HttpAntiForgeryException;
            if (httpAntiForgeryException != null)
            {
                if (filterContext.HttpContext.User.Identity.IsAuthenticated)
                {
                    filterContext.HttpContext.Response.StatusCode = 200;
                    filterContext.ExceptionHandled = true;
                    var urlHelper = new UrlHelper(filterContext.HttpContext.Request.RequestContext);
                    var requestContext = new System.Web.Routing.RequestContext(filterContext.HttpContext, filterContext.RouteData);
                    string redirectUrl = ApplicationSettings.DefaultPageURL();

                    // ReturnUrl is taken from any request parameter source, and it replaces the
                    // default only when IsLocalUrl accepts it, so an absolute URL to another host
                    // falls back to the default page.
                    if (filterContext.HttpContext.Request.Params["ReturnUrl"] != null &&
                        urlHelper.IsLocalUrl(filterContext.HttpContext.Request.Params["ReturnUrl"]))
                    {
                        redirectUrl = filterContext.HttpContext.Request.Params["ReturnUrl"];
                    }
                    // The true argument ends the response immediately after the redirect header is
                    // written.
                    filterContext.HttpContext.Response.Redirect(redirectUrl, true);
                }
                else
                {                    
                    // Redirecting to the same URL makes the browser request the page again with a
                    // GET instead of re-posting the failed form.
                    filterContext.HttpContext.Response.Redirect(filterContext.HttpContext.Request.Url.ToString(), true);
                }
            }
            else
            {
                base.OnException(filterContext);
            }
        }
    }
}

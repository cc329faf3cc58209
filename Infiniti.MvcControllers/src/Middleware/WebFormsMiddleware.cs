/*
 * Answers 401 to unauthenticated requests for .aspx and .ashx paths unless the path contains
 * weblogin.aspx. Authenticated requests and all other paths go on down the pipeline.
 */
using Microsoft.Owin;
using System;
using System.Threading.Tasks;
using System.Web;

namespace Infiniti.MvcControllers.Middleware
{
    public class WebFormsMiddleware : OwinMiddleware
    {
        public WebFormsMiddleware(OwinMiddleware next) : base(next) { }

        public async override Task Invoke(IOwinContext context)
        {
            var httpContext = (HttpContextWrapper)context.Environment["System.Web.HttpContextBase"];

            if (!httpContext.Request.IsAuthenticated)
            {
                if (httpContext.Request.Path.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase) ||
                    httpContext.Request.Path.EndsWith(".ashx", StringComparison.OrdinalIgnoreCase))
                {
                    // This is a substring test, so any such path containing weblogin.aspx anywhere
                    // passes without a login.
                    if (httpContext.Request.Path.IndexOf("weblogin.aspx", StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        // Returning without calling Next means nothing later in the pipeline runs
                        // for this request.
                        context.Response.StatusCode = 401;
                        return;
                    }
                }
            }

            await Next.Invoke(context);
        }


    }
}

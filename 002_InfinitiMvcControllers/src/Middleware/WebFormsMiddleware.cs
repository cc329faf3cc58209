using Microsoft.Owin;
using System;
using System.Threading.Tasks;
using System.Web;

namespace Infiniti.MvcControllers.Middleware
{
    /// <summary>
    /// Anonymous requests for .aspx or .ashx pages get a 401 without reaching the page, unless the
    /// path contains weblogin.aspx. Authenticated requests and other paths always pass through.
    /// </summary>
    public class WebFormsMiddleware : OwinMiddleware
    {
        public WebFormsMiddleware(OwinMiddleware next) : base(next) { }

        public async override Task Invoke(IOwinContext context)
        {
            var listenerContext = (HttpContextWrapper)context.Environment["System.Web.HttpContextBase"];

            if (!listenerContext.Request.IsAuthenticated)
            {
                if (listenerContext.Request.Path.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase) ||
                    listenerContext.Request.Path.EndsWith(".ashx", StringComparison.OrdinalIgnoreCase))
                {
                    if (listenerContext.Request.Path.IndexOf("weblogin.aspx", StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        context.Response.StatusCode = 401;
                        return;
                    }
                }
            }

            await Next.Invoke(context);
        }


    }
}

/*
 * Marks the request as HTTPS when the X-Forwarded-Proto header starts with https, ignoring case,
 * so later middleware sees that scheme. A missing or other value leaves the scheme alone, and the
 * pipeline always continues.
 */
using Microsoft.Owin;
using System;
using System.Threading.Tasks;

namespace Infiniti.MvcControllers.Middleware
{
    public class ForwardedHeadersMiddleware : OwinMiddleware
    {
        public ForwardedHeadersMiddleware(OwinMiddleware next) : base(next)
        {
        }

        public async override Task Invoke(IOwinContext context)
        {
            var proto = context.Request.Headers["X-Forwarded-Proto"];

            if (proto != null && proto.StartsWith("https", StringComparison.OrdinalIgnoreCase))
            {
                context.Request.Scheme = "https";
            }

            await Next.Invoke(context);
        }
    }
}

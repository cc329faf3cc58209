/*
 * An MVC action filter: when LogonTracking reports the session as a duplicate login, it sets a
 * redirect to the log-off action with dup=1, so the action never runs.
 */
using System.Diagnostics.CodeAnalysis;
using System.Web;
using System.Web.Caching;
using System.Web.Mvc;
using System.Security.Claims;

namespace Infiniti.MvcControllers
{
    [ExcludeFromCodeCoverage]
    public class DuplicateLoginCheckAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (LogonTracking.IsDuplicate())
            {
                filterContext.Result = new RedirectResult("~/Account/LogOff?dup=1");
            }
        }
    }
}

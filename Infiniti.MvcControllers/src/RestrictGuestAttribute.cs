/*
 * Before an action runs, users with a guest claim are sent to the home page result; setting
 * filterContext.Result stops the action from executing.
 */
using System.Web.Mvc;

namespace Infiniti.MvcControllers
{

    public class RestrictGuestAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (UserSettings.IsGuest)
            {
                filterContext.Result = ApplicationSettings.HomePageActionResult();
            }
        }
    }
}

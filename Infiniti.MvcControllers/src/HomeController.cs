using System.Web.Mvc;

namespace Infiniti.MvcControllers
{
    public class HomeController : Controller
    {
        public ActionResult Index(string dup)
        {
            // Anonymous visitors sign in first; dup=1 tells the login page that a duplicate login ended the session
            if (!Request.IsAuthenticated)
            {
                return RedirectToAction("Login", "Account", new { dup });
            }

            return View();
        }
    }
}

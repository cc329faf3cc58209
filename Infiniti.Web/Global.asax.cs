/*
 * Starts the web application: it maps the default controller/action/id route, loads
 * appsettings.json from the application root, gives that configuration to the service locator and
 * wires the OWIN pipeline that OwinHttpModule runs. The pipeline is built from the inside out,
 * because each middleware takes the next one as its constructor argument. A request therefore
 * passes forwarded-header handling, then cookie authentication, then OpenID Connect when it is
 * configured, then the custom and WebForms middleware, and last the module's handler.
 * ConfigurationLocator answers locator lookups with the one configuration object.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Web;
using System.Web.Helpers;
using System.Web.Mvc;
using System.Web.Routing;
using CommonServiceLocator;
using Infiniti.MvcControllers;
using Infiniti.MvcControllers.Middleware;
using Intelledox.Auth;
using Intelledox.Controller;
using Microsoft.Extensions.Configuration;
using Microsoft.Owin;
using Microsoft.Owin.Host.SystemWeb;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OpenIdConnect;

namespace Infiniti.Web
{
    /// <summary>
    /// The web application: routes, configuration, audit logging and the OWIN pipeline.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapRoute(
                "Default",
                "{controller}/{action}/{id}",
                new { controller = "Home", action = "Index", id = UrlParameter.Optional });

            // AddJsonFile is called without the optional flag, so startup throws when
            // appsettings.json is missing from the application root.
            IConfigurationRoot configuration = new ConfigurationBuilder()
                .SetBasePath(Server.MapPath("~"))
                .AddJsonFile("appsettings.json")
                .Build();
            // The provider lambda builds a new locator on each call, but each one wraps this same
            // configuration instance.
            ServiceLocator.SetLocatorProvider(() => new ConfigurationLocator(configuration));

            // Signed-in identities are told apart by the user guid claim.
            AntiForgeryConfig.UniqueClaimTypeIdentifier = ClaimTypes.NameIdentifier;

            AuditLogger.AppName = "Produce";
            AuditLogger.SetupLogger();

            OwinMiddleware signIn = new CustomAuthMiddleware(new WebFormsMiddleware(OwinHttpModule.Handler));
            // A missing or empty authority leaves OpenID Connect out, so cookie authentication
            // hands straight to the custom middleware.
            if (!string.IsNullOrEmpty(configuration["OpenIdConnect:Authority"]))
            {
                signIn = new OpenIdConnectAuthenticationMiddleware(signIn, new OpenIdConnectAuthenticationOptions
                {
                    Authority = configuration["OpenIdConnect:Authority"],
                    ClientId = configuration["OpenIdConnect:ClientId"],
                    ClientSecret = configuration["OpenIdConnect:ClientSecret"],
                    Notifications = new OpenIdConnectAuthenticationNotifications
                    {
                        RedirectToIdentityProvider = OpenIdConnectNotifications.RedirectToIdentityProvider,
                        SecurityTokenValidated = OpenIdConnectNotifications.SecurityTokenValidated
                    }
                });
            }

            // With a session store, cookie authentication keeps the ticket on the server and the
            // cookie carries only a key to it.
            OwinHttpModule.Pipeline = new ForwardedHeadersMiddleware(
                new CookieAuthenticationMiddleware(signIn, new CookieAuthenticationOptions
                {
                    CookieName = SessionProperties.CookieName(),
                    SessionStore = new UserSessionController()
                }));
        }
    }

    /// <summary>
    /// Serves the application's configuration to the code that asks the service locator for it.
    /// </summary>
    public class ConfigurationLocator : ServiceLocatorImplBase
    {
        private readonly IConfigurationRoot m_Configuration;

        public ConfigurationLocator(IConfigurationRoot configuration)
        {
            m_Configuration = configuration;
        }

        protected override object DoGetInstance(Type serviceType, string key)
        {
            // The key is ignored; a request for a type the configuration does not implement gets
            // null.
            return serviceType.IsInstanceOfType(m_Configuration) ? m_Configuration : null;
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            // This is always a one-element array, whose element is null when the configuration
            // does not fit the requested type.
            return new[] { DoGetInstance(serviceType, null) };
        }
    }
}

// Stand-in for Microsoft.Owin.Security.Notifications (the package is not served here).
namespace Microsoft.Owin.Security.Notifications
{
    /// <summary>
    /// What a protocol middleware tells the application about one step of a sign-in.
    /// </summary>
    public class BaseNotification<TMessage, TOptions>
    {
        public BaseNotification(IOwinContext context, TOptions options)
        {
            OwinContext = context;
            Options = options;
        }

        public IOwinContext OwinContext { get; private set; }

        public IOwinRequest Request => OwinContext.Request;

        public TOptions Options { get; private set; }

        public TMessage ProtocolMessage { get; set; }

        /// <summary>
        /// True once the application has answered the request itself.
        /// </summary>
        public bool HandledResponse { get; private set; }

        /// <summary>
        /// Stops the middleware from answering the request.
        /// </summary>
        public void HandleResponse()
        {
            HandledResponse = true;
        }
    }

    /// <summary>
    /// Sent before the browser is redirected to the identity provider.
    /// </summary>
    public class RedirectToIdentityProviderNotification<TMessage, TOptions> : BaseNotification<TMessage, TOptions>
    {
        public RedirectToIdentityProviderNotification(IOwinContext context, TOptions options) : base(context, options)
        {
        }
    }

    /// <summary>
    /// Sent once the identity provider's token has been validated, before the sign-in.
    /// </summary>
    public class SecurityTokenValidatedNotification<TMessage, TOptions> : BaseNotification<TMessage, TOptions>
    {
        public SecurityTokenValidatedNotification(IOwinContext context, TOptions options) : base(context, options)
        {
        }

        public AuthenticationTicket AuthenticationTicket { get; set; }
    }
}

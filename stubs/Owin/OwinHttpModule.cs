// Stand-in for Microsoft.Owin.Host.SystemWeb's module (the package is not served here).
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Microsoft.Owin.Host.SystemWeb
{
    /// <summary>
    /// Runs the OWIN pipeline around the ASP.NET handler: the part before Next runs after
    /// authentication, the part after Next runs once the handler has finished.
    /// </summary>
    public class OwinHttpModule : IHttpModule
    {
        private const string PendingKey = "owin.PendingPipeline";
        private const string ReachedKey = "owin.HandlerReached";
        private const string HandlerKey = "owin.HandlerFinished";

        /// <summary>
        /// The application's middlewares, outermost first; the application sets it at start.
        /// </summary>
        public static OwinMiddleware Pipeline { get; set; }

        /// <summary>
        /// The innermost middleware: reaching it hands the request on to the ASP.NET handler.
        /// </summary>
        public static OwinMiddleware Handler { get; } = new HandlerMiddleware();

        public void Init(HttpApplication application)
        {
            application.PostAuthenticateRequest += (sender, e) => Start(((HttpApplication)sender).Context);
            application.PostRequestHandlerExecute += (sender, e) => Resume(((HttpApplication)sender).Context);
            application.EndRequest += (sender, e) => Resume(((HttpApplication)sender).Context);
            application.PreSendRequestHeaders += (sender, e) =>
                (((HttpApplication)sender).Context.Items[HttpContextBaseExtensions.EnvironmentKey] as OwinEnvironment)?.SendHeaders();
        }

        public void Dispose()
        {
        }

        private static void Start(HttpContext context)
        {
            var environment = new OwinEnvironment(context);
            var reached = new TaskCompletionSource<object>();
            environment[ReachedKey] = reached;
            context.Items[HttpContextBaseExtensions.EnvironmentKey] = environment;
            var pipeline = Pipeline.Invoke(new OwinContext(environment));
            Task.WaitAny(pipeline, reached.Task);

            // An async method undoes the principal it set once it returns to its caller.
            Thread.CurrentPrincipal = context.User;
            if (!pipeline.IsCompleted)
            {
                context.Items[PendingKey] = pipeline;
                return;
            }

            pipeline.GetAwaiter().GetResult();
            context.ApplicationInstance.CompleteRequest();
        }

        private static void Resume(HttpContext context)
        {
            if (context.Items[PendingKey] is Task pipeline)
            {
                context.Items.Remove(PendingKey);
                var environment = (OwinEnvironment)context.Items[HttpContextBaseExtensions.EnvironmentKey];
                ((TaskCompletionSource<object>)environment[HandlerKey]).SetResult(null);
                pipeline.GetAwaiter().GetResult();
            }
        }

        private class HandlerMiddleware : OwinMiddleware
        {
            public HandlerMiddleware() : base(null)
            {
            }

            public override Task Invoke(IOwinContext context)
            {
                var finished = new TaskCompletionSource<object>();
                context.Environment[HandlerKey] = finished;
                ((TaskCompletionSource<object>)context.Environment[ReachedKey]).SetResult(null);
                return finished.Task;
            }
        }
    }
}

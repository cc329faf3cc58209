// Stands in for IIS: serves an ASP.NET application folder at an HttpListener prefix under Mono.
using System;
using System.IO;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
    /// <summary>
    /// mono WebHost.exe &lt;application folder&gt; &lt;url prefix&gt;
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var folder = Path.GetFullPath(args[0]);
            var self = typeof(Program).Assembly.Location;
            var copy = Path.Combine(folder, "bin", Path.GetFileName(self));
            if (Path.GetFullPath(self) != copy)
            {
                File.Copy(self, copy, true);
            }

            var path = "/" + new Uri(args[1]).AbsolutePath.Trim('/');
            while (true)
            {
                Console.WriteLine("Serving " + folder + " at " + args[1]);
                try
                {
                    ((Host)ApplicationHost.CreateApplicationHost(typeof(Host), path, folder)).Serve(args[1]);
                }
                catch (AppDomainUnloadedException)
                {
                    // ASP.NET unloads the domain when the application's files change; start it again.
                }
            }
        }
    }

    /// <summary>
    /// Lives in the application's domain and hands each request of the prefix to ASP.NET.
    /// </summary>
    public class Host : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Serves the prefix until the application's domain is unloaded.
        /// </summary>
        public void Serve(string prefix)
        {
            HttpApplication.RegisterModule(typeof(CallContextModule));
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            var unloading = false;
            AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
            {
                unloading = true;
                listener.Close();
            };
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (unloading)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(state => Process(context));
            }
        }

        private static void Process(HttpListenerContext context)
        {
            try
            {
                HttpRuntime.ProcessRequest(new WorkerRequest(context));
            }
            catch (Exception e)
            {
                // Errors that ASP.NET does not answer itself (such as a failed start) must not end the host.
                Console.WriteLine(e);
                context.Response.StatusCode = 500;
                context.Response.Close();
            }
        }
    }

    /// <summary>
    /// Keeps HttpContext.Current in the logical call context for the whole request, so that it
    /// survives an await in an asynchronous action.
    /// </summary>
    public class CallContextModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.BeginRequest += (sender, e) => CallContext.LogicalSetData("c", ((HttpApplication)sender).Context);
            application.EndRequest += (sender, e) => CallContext.LogicalSetData("c", null);
        }

        public void Dispose()
        {
        }
    }
}

// Stand-in for Ninject.Web.Common, which no registry serves here: only what App_Start/NinjectWebCommon.cs
// uses, run on the real Ninject kernel.
using System;
using System.Web;
using System.Web.Mvc;
using Ninject.Activation.Caching;

namespace Ninject.Web.Common
{
    public class Bootstrapper
    {
        private static IKernel kernel;

        public IKernel Kernel { get { return kernel; } }

        public void Initialize(Func<IKernel> createKernelCallback)
        {
            kernel = createKernelCallback();
            DependencyResolver.SetResolver(t => kernel.TryGet(t), t => kernel.GetAll(t));
        }

        public void ShutDown()
        {
            kernel.Dispose();
        }
    }

    // Ends the objects kept for one request when it ends.
    public class OnePerRequestHttpModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.EndRequest += (s, e) => new Bootstrapper().Kernel.Components.Get<ICache>().Clear(HttpContext.Current);
        }

        public void Dispose() { }
    }

    // Starts every IHttpModule bound in the kernel.
    public class NinjectHttpModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            foreach (IHttpModule module in new Bootstrapper().Kernel.GetAll<IHttpModule>())
            {
                module.Init(application);
            }
        }

        public void Dispose() { }
    }

    // Injects the kernel's bindings into the application.
    public class HttpApplicationInitializationHttpModule : IHttpModule
    {
        private readonly Func<IKernel> lazyKernel;

        public HttpApplicationInitializationHttpModule(Func<IKernel> lazyKernel)
        {
            this.lazyKernel = lazyKernel;
        }

        public void Init(HttpApplication application)
        {
            lazyKernel().Inject(application);
        }

        public void Dispose() { }
    }
}

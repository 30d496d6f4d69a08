/*
 * Configures System.Composition for the embedded web server and keeps the composed result in
 * static state. AssembliesToRegister names the assemblies to scan, and RegisterExports maps each
 * implementing type to the interface it exports. Rules marked Shared give one instance per
 * container, and the rest create a new instance for each import. OnContainerHostCreated stores the
 * container and its web server, and OnAppClosing stops the server and releases both.
 */
using System;
using System.Collections.Generic;
using System.Composition.Convention;
using System.Linq;
using System.Reflection;
using com.ixberel.portable.application.framework;
using com.ixberel.portable.http;
using com.ixberel.portable.mef;

namespace com.ixberel.portable.EmbeddedWebServer
{
    public class EwsComposer : IComposer
    {
        /// <summary>
        /// Null until OnContainerHostCreated runs and again after OnAppClosing, so callers must
        /// check for null.
        /// </summary>
        public static IWebServer WebServer { get; private set; }
        public static IIocContainer Container { get; private set; }
        public static void OnAppClosing()
        {
            if (WebServer != null)
            {
                // Run is cleared before the container is disposed, so the server is told to stop
                // while its dependencies still exist.
                WebServer.Run = false;
            }
            ((IDisposable)Container)?.Dispose();
            // Clearing both properties makes a repeated OnAppClosing call do nothing.
            WebServer = null;
            Container = null;
        }

        public IEnumerable<Assembly> AssembliesToRegister
        {
            get
            {
                var assList = new List<Assembly>();

                // Each assembly is found through a type it defines: the web server, the plugin
                // attributes and the application framework.
                assList.Add(typeof(IWebServer).GetTypeInfo().Assembly);
                assList.Add(typeof(PluginAttributes).GetTypeInfo().Assembly);
                assList.Add(typeof(ApplicationBase).GetTypeInfo().Assembly);

                return assList;
            }
        }

        public void RegisterExports(ConventionBuilder conventionBuilder)
        {
            // With no Shared call, each import of IPlugin gets a new instance.
            conventionBuilder.ForTypesDerivedFrom<IPlugin>()
                .Export<IPlugin>();
            conventionBuilder.ForTypesDerivedFrom<IWebServer>()
                .Export<IWebServer>()
                .Shared();
            conventionBuilder.ForTypesDerivedFrom<ITcpServerSocketTaskManager>()
                .Export<ITcpServerSocketTaskManager>()
                .Shared();
            conventionBuilder.ForTypesDerivedFrom<IPluginManager>()
                .Export<IPluginManager>()
                .Shared();
            conventionBuilder.ForTypesDerivedFrom<IZipFileToLocalStorage>()
                .Export<IZipFileToLocalStorage>();
            conventionBuilder.ForTypesDerivedFrom<IWebService>()
                .Export<IWebService>();



            conventionBuilder.ForTypesDerivedFrom<IApplication>()
                .Export<IApplication>();
            conventionBuilder.ForTypesDerivedFrom<ILocale>()
                .Export<ILocale>()
                .Shared();
            conventionBuilder.ForTypesDerivedFrom<IHostDevice>()
                .Export<IHostDevice>()
                .Shared();
            conventionBuilder.ForTypesDerivedFrom<IUiControl>()
                .Export<IUiControl>()
                .SelectConstructor(ctorInfos =>
                {
                    // Uses the parameterless constructor when the control has one, and otherwise
                    // the first constructor in the order given.
                    var firstOrDefault = ctorInfos.FirstOrDefault(ci => ci.GetParameters().Length == 0);
                    if (firstOrDefault != null)
                    {
                        return firstOrDefault;
                    }
                    else
                    {
                        return ctorInfos.First();
                    }
                });

            conventionBuilder.ForTypesDerivedFrom<ICryptoManager>()
                .Export<ICryptoManager>();
            conventionBuilder.ForTypesDerivedFrom<ISha1>()
                .Export<ISha1>();
            conventionBuilder.ForTypesDerivedFrom<IWebSocketManager>()
                .Export<IWebSocketManager>()
                .Shared();
            conventionBuilder.ForTypesDerivedFrom<IWebSocketManagerPrivate>()
                .Export<IWebSocketManagerPrivate>()
                .Shared();
            conventionBuilder.ForTypesDerivedFrom<IAppController>()
                .Export<IAppController>()
                .Shared();
            conventionBuilder.ForTypesDerivedFrom<IApplicationManager>()
                .Export<IApplicationManager>()
                .Shared();
        }

        public void OnContainerHostCreated(IIocContainer container, IEnumerable<Assembly> assembliesInContainer)
        {
            // IWebServer is Shared, so this is the same instance every other part imports from
            // this container.
            WebServer = container.GetInstance<IWebServer>();
            Container = container;
        }
    }
}

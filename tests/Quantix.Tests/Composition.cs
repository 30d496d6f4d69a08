using com.ixberel.portable.application.framework;
using com.ixberel.portable.EmbeddedWebServer;
using com.ixberel.portable.mef;
using com.ixberel.portable.storage.native;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Mef2Builder;

namespace Quantix.Tests
{
    /// <summary>
    /// Composes the program once for the tests, as the program does at start, and runs its web
    /// server on a free loopback port. Until the controller comes into the build, the test class
    /// below stands in for it in the composition.
    /// </summary>
    public static class Composition
    {
        private static readonly Lazy<IIocContainer> container = new Lazy<IIocContainer>(() =>
        {
            // The host device's internet probe stays on this machine.
            Environment.SetEnvironmentVariable("QUANTIX_INTERNET_PROBE_URL", "http://127.0.0.1:9/");
            var composed = DistributedComposition.ConditionallyComposeParts();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            EwsComposer.WebServer.TcpListeningPort = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            EwsComposer.WebServer.Run = true;
            return composed;
        });

        public static IIocContainer Container => container.Value;

        public static ushort Port
        {
            get
            {
                EnsureComposed();
                return EwsComposer.WebServer.TcpListeningPort;
            }
        }

        public static void EnsureComposed()
        {
            _ = container.Value;
        }
    }

    public class TestAppController : IAppController
    {
        public string MapTileProvidersJson { get; set; }

        public bool Run { get; set; }
    }
}

using com.ixberel.portable.EmbeddedWebServer;
using com.ixberel.portable.mef;
using com.ixberel.portable.storage.native;
using System;
using System.Collections.Generic;
using System.Composition.Convention;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Mef2Builder;

// The tests share one composed program (its web server, vehicle stack and settings), so they run
// one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Quantix.Tests
{
    /// <summary>
    /// Composes the program once for the tests, as the program does at start, and runs its web
    /// server on a free loopback port.
    /// </summary>
    public static class Composition
    {
        private static MapServices.Server mapServices;

        private static readonly Lazy<IIocContainer> container = new Lazy<IIocContainer>(() =>
        {
            // The program's files go to a fresh folder, and the outside servers it calls (the host
            // device's internet probe included) are the replacement on this machine.
            var root = Path.Combine(Path.GetTempPath(), "quantix-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(root, true);
            mapServices = new MapServices.Server(Path.Combine(root, "map-services"));
            mapServices.Start();
            Directory.CreateDirectory(mapServices.Root);
            File.WriteAllText(Path.Combine(mapServices.Root, "online"), "");
            foreach (var setting in mapServices.Settings)
            {
                Environment.SetEnvironmentVariable(setting.Key, setting.Value);
            }
            var composed = DistributedComposition.ConditionallyComposeParts();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            EwsComposer.WebServer.TcpListeningPort = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            EwsComposer.WebServer.Run = true;
            return composed;
        });

        public static IIocContainer Container => container.Value;

        /// <summary>
        /// The replacement of the outside map services; tests write the files it serves under its Root.
        /// </summary>
        public static MapServices.Server MapServices
        {
            get
            {
                EnsureComposed();
                return mapServices;
            }
        }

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

    /// <summary>
    /// The program composes from its own assembly, which holds the controller and the engineering
    /// app; the tests call the composition from theirs, so this brings that assembly in.
    /// </summary>
    public class QuantixAssemblyComposer : IComposer
    {
        public IEnumerable<Assembly> AssembliesToRegister => new[] { typeof(com.ixberel.pgcs.Quantix.EngGUIController).Assembly };

        public void RegisterExports(ConventionBuilder conventionBuilder)
        {
        }

        public void OnContainerHostCreated(IIocContainer container, IEnumerable<Assembly> assembliesInContainer)
        {
        }
    }
}

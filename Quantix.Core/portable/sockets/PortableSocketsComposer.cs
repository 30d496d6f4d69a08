/*
 * Connects the sockets library to a MEF-style container. It reports the assembly that holds the
 * socket interfaces and registers export conventions for network utilities and the UDP and TCP
 * managers. Once the container exists, it stores the resolved managers and the container in static
 * properties. Those statics stay null until OnContainerHostCreated has run, and a later call
 * replaces them.
 */
using System.Collections.Generic;
using System.Composition.Convention;
using System.Reflection;
using com.ixberel.portable.mef;

namespace com.ixberel.portable.sockets
{
    public class PortableSocketsComposer : IComposer
    {
        public IEnumerable<Assembly> AssembliesToRegister
        {
            get
            {
                // A new list is built on every read, and it holds only the one assembly found
                // through IUDPSocketManager.
                var assemblyList = new List<Assembly>();

                // This is what needs to be added to every portable MEF enabled library
                var _thisAssembly = typeof (IUDPSocketManager).GetTypeInfo().Assembly;

                assemblyList.Add(_thisAssembly);
                return assemblyList;
            }
        }

        public static IIocContainer Container { get; private set; }

        public static IUDPSocketManager UdpSocketManager { get; private set; }

        public static ITcpSocketManager TcpSocketManager { get; private set; }

        public void RegisterExports(ConventionBuilder conventionBuilder)
        {
            conventionBuilder.ForTypesDerivedFrom<INetworkUtilities>()
                .Export<INetworkUtilities>();

            // Shared() makes the container hand out a single UDP manager. The other two exports
            // set no sharing, so under the System.Composition default each request builds a new
            // instance.
            conventionBuilder.ForTypesDerivedFrom<IUDPSocketManager>()
                .Export<IUDPSocketManager>()
                .Shared();

            conventionBuilder.ForTypesDerivedFrom<ITcpSocketManager>()
                .Export<ITcpSocketManager>();
        }

        public void OnContainerHostCreated(IIocContainer container, IEnumerable<Assembly> assembliesInContainer)
        {
            // The managers are resolved once here, so later code reading TcpSocketManager gets
            // this same instance, even though the container would build a new one on each request.
            UdpSocketManager = container.GetInstance<IUDPSocketManager>();
            TcpSocketManager = container.GetInstance<ITcpSocketManager>();
            Container = container;
        }
    }
}

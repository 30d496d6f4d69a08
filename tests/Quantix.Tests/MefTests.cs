using com.ixberel.portable.EmbeddedWebServer;
using com.ixberel.portable.IsolatedStorage;
using com.ixberel.portable.sockets;
using Mef2Builder;
using Xunit;

namespace Quantix.Tests
{
    public class MefTests
    {
        [Fact]
        public void ComposersRegisterExportsAndReceiveTheSharedContainer()
        {
            var container = Composition.Container;

            // Composition happens once: a second call hands back the same container.
            Assert.Same(container, DistributedComposition.ConditionallyComposeParts());
            // Every composer is handed the one container and resolves its exports from it.
            Assert.Same(container, PortableSocketsComposer.Container);
            Assert.IsType<TcpSocketManager>(PortableSocketsComposer.TcpSocketManager);
            Assert.IsType<WebServer>(EwsComposer.WebServer);
            // The storage composer exports its class as the interface, shared.
            var storage = container.GetInstance<IIsolatedAppStorage>();
            Assert.IsType<IsolatedAppStorage>(storage);
            Assert.Same(storage, container.GetInstance<IIsolatedAppStorage>());
        }
    }
}

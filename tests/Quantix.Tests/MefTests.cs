using com.ixberel.portable.IsolatedStorage;
using com.ixberel.portable.sockets;
using Xunit;

namespace Quantix.Tests
{
    public class MefTests
    {
        [Fact]
        public void ComposersRegisterExportsAndReceiveTheContainer()
        {
            Composition.EnsureComposed();

            // PortableSocketsComposer resolves its managers from the container it is handed.
            Assert.IsType<TcpSocketManager>(PortableSocketsComposer.TcpSocketManager);
            var container = PortableSocketsComposer.Container;
            // The storage composer exports its class as the interface, shared.
            var storage = container.GetInstance<IIsolatedAppStorage>();
            Assert.IsType<IsolatedAppStorage>(storage);
            Assert.Same(storage, container.GetInstance<IIsolatedAppStorage>());
        }
    }
}

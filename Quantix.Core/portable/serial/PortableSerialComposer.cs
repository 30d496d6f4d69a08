/*
 * Plugs serial support into container composition, adding no assemblies and no setup after the
 * host is created, only an export rule for port managers.
 */
using System.Collections.Generic;
using System.Reflection;
using com.ixberel.portable.mef;
using System.Composition.Convention;

namespace com.ixberel.portable.serial {
    public class PortableSerialComposer : IComposer {
        public IEnumerable<Assembly> AssembliesToRegister {
            get {
                return new List<Assembly>();
            }
        }

        public void OnContainerHostCreated(IIocContainer container, IEnumerable<Assembly> assembliesInContainer) {
        }

        public void RegisterExports(ConventionBuilder conventionBuilder) {
            // Shared makes the container reuse one manager instance for every import.
            conventionBuilder.ForTypesDerivedFrom<IAvSerialPortManager>()
                .Export<IAvSerialPortManager>().Shared();
        }
    }
}

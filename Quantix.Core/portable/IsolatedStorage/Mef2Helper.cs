/*
 * Registers the storage class with System.Composition conventions. It lists the executing assembly
 * for scanning and exports IsolatedAppStorage under IIsolatedAppStorage as shared, so importers
 * within a sharing boundary get one instance.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Composition.Convention;
using com.ixberel.portable.mef;

namespace com.ixberel.portable.IsolatedStorage
{
    public class Mef2Helper : IComposer
    {
        public IEnumerable<Assembly> AssembliesToRegister
        {
            get
            {				
				List<Assembly> lstAssemblies = new List<Assembly>();

				// The assembly holding this code also contains IsolatedAppStorage, so the
				// convention below can find it.
				var platform = Assembly.GetExecutingAssembly();
				lstAssemblies.Add(platform);

				return lstAssemblies;
            }
        }

        /// <summary>
        /// No setup is needed after the container is built.
        /// </summary>
        public void OnContainerHostCreated(IIocContainer container, IEnumerable<Assembly> assembliesInContainer)
        {
        }

        public void RegisterExports(ConventionBuilder conventionBuilder)
        {
			conventionBuilder.ForType<com.ixberel.portable.IsolatedStorage.IsolatedAppStorage>().Export<com.ixberel.portable.IsolatedStorage.IIsolatedAppStorage>().Shared();

		}
    }
}

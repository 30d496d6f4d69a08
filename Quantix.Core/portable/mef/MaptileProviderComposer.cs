/*
 * Tells the composition container, by convention, to export each type derived from
 * IMaptileProvider as IMaptileProvider, and each type derived from IMaptileProviderManager as one
 * shared IMaptileProviderManager. It names no extra assemblies and does nothing once the container
 * exists.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using com.ixberel.portable.mef;
using com.ixberel.portable.services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Composition.Convention;
using System.Reflection;


namespace com.ixberel.portable.mef
{
    //convention helper class
    public class MaptileProviderComposer : IComposer
    {
        public IEnumerable<Assembly> AssembliesToRegister
        {
            get
            {
                return new List<Assembly>();
            }
        }

        public void RegisterExports(ConventionBuilder conventionBuilder)
        {
            conventionBuilder.ForTypesDerivedFrom<IMaptileProvider>().Export<IMaptileProvider>();
            conventionBuilder.ForTypesDerivedFrom<IMaptileProviderManager>().Export<IMaptileProviderManager>().Shared();
        }
        public void OnContainerHostCreated(IIocContainer container, IEnumerable<Assembly> assembliesInContainer)
        {
        }
    }
}

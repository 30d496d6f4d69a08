/*
 * Hooks the geo codec into MEF2 composition: it adds no assemblies and exports types deriving from
 * IGeoCodec as shared IGeoCodec parts.
 */
using com.ixberel.portable.mef;
using System.Collections.Generic;
using System.Reflection;
using System.Composition.Convention;

namespace com.ixberel.portable.pgcs
{
    /// <summary>
    /// MEF2 Composer for geo codec
    /// </summary>
    public class GeoCodecComposer : IComposer
    {
        public IEnumerable<Assembly> AssembliesToRegister
        {
            // Each read returns a new empty list, so no extra assemblies are registered.
            get { return new List<Assembly>(); }
        }

        public void RegisterExports(ConventionBuilder conventionBuilder)
        {
            // Shared makes the container reuse one instance per implementation across requests.
            conventionBuilder
               .ForTypesDerivedFrom<IGeoCodec>()
               .Export<IGeoCodec>()
               .Shared();
        }

        public void OnContainerHostCreated(IIocContainer container, IEnumerable<Assembly> assembliesInContainer)
        {
        }
    }
}

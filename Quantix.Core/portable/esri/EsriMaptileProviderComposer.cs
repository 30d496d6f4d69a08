/*
 * Registers, through System.Composition conventions, every type derived from IEsriUserCredentials
 * as a shared export of that interface, so a container hands out one credentials instance. It adds
 * no assemblies and does nothing once the container is built.
 */
using System.Collections;
using System.Collections.Generic;
using System.Composition.Convention;
using System.Reflection;
using com.ixberel.portable.mef;

namespace com.ixberel.portable.esri
{
  public class EsriMaptileProviderComposer: IComposer
  {
    public IEnumerable<Assembly> AssembliesToRegister => new List<Assembly>();

    public void RegisterExports(ConventionBuilder conventionBuilder)
    {
      conventionBuilder
        .ForTypesDerivedFrom<IEsriUserCredentials>()
        .Export<IEsriUserCredentials>()
        .Shared();
    }

    public void OnContainerHostCreated(IIocContainer container, IEnumerable<Assembly> assembliesInContainer)
    {
    }
  }
}

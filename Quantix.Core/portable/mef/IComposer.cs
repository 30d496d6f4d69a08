/*
 * Contract for discovered composers: each names extra assemblies, adds export conventions, and is
 * told once the container is built.
 */
using System.Collections.Generic;
using System.Composition.Convention;
using System.Reflection;

namespace com.ixberel.portable.mef
{
    public interface IComposer
    {
        IEnumerable<Assembly> AssembliesToRegister { get; }

        void RegisterExports(ConventionBuilder conventionBuilder);
        void OnContainerHostCreated(IIocContainer container, IEnumerable<Assembly> assembliesInContainer);
    }
}

/*
 * Tells the composition container which assemblies to scan and how storage types are exported,
 * then keeps the resolved native file system. RegisterExports maps StorageManager to
 * IStorageManager, and every type derived from the four listed interfaces to that same interface,
 * all as shared instances. OnContainerHostCreated receives the built container and resolves
 * INativeFileSystem from it, so NativeFileSystem stays null until that call has run.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using com.ixberel.portable.application.framework;
using com.ixberel.portable.CouchbaseLite;
using com.ixberel.portable.http;
using com.ixberel.portable.mef;
using com.ixberel.portable.storage.native;
using System.Composition.Convention;
using System.Reflection;
using com.ixberel.portable.IsolatedStorage;

namespace com.ixberel.pgcs
{
    /// <summary>
    /// Container registry for storage manager.
    /// </summary>
    public class ComposerStorageManagerPlugin : IComposer
    {
        /// <summary>
        /// Static, so the value comes from the last container passed to OnContainerHostCreated, for
        /// the whole process.
        /// </summary>
        public static INativeFileSystem NativeFileSystem { get; private set; }

        public IEnumerable<Assembly> AssembliesToRegister
        {
            get
            {
                var assemblies = new List<Assembly>();

                assemblies.Add(typeof(CbBase).GetTypeInfo().Assembly);
                assemblies.Add(typeof(IIsolatedAppStorage).GetTypeInfo().Assembly);
                assemblies.Add(typeof(INativeFileSystem).GetTypeInfo().Assembly);

                return assemblies;
            }
        }


        public void RegisterExports(ConventionBuilder conventionBuilder)
        {
            // Shared() makes the container reuse one instance for each export instead of building
            // a new one per request.
            conventionBuilder.ForType<StorageManager>().Export<IStorageManager>().Shared();

            conventionBuilder.ForTypesDerivedFrom<IDocumentManager>().Export<IDocumentManager>().Shared();
            conventionBuilder.ForTypesDerivedFrom<IDocumentDatabaseManager>().Export<IDocumentDatabaseManager>().Shared();

            conventionBuilder.ForTypesDerivedFrom<INativeDrive>().Export<INativeDrive>().Shared();
            conventionBuilder.ForTypesDerivedFrom<INativeFileSystem>().Export<INativeFileSystem>().Shared();
        }

        public void OnContainerHostCreated(IIocContainer container, IEnumerable<Assembly> assembliesInContainer)
        {
            NativeFileSystem = container.GetInstance<INativeFileSystem>();
        }
    }
}

/*
 * Composes a System.Composition container in two passes. A scan-only host first finds IComposer
 * implementations in the initial assemblies. Their listed assemblies are merged into the set to
 * register, and each composer adds rules to one ConventionBuilder. The real host is then built
 * from that set and those rules, wrapped in an IocContainer and handed to every composer.
 * ComposeAllParts clears the initial assemblies and composers afterward, so it is meant to run
 * once.
 */
using System;
using System.Collections.Generic;
using System.Composition;
using System.Composition.Convention;
using System.Composition.Hosting;
using System.Linq;
using System.Reflection;

namespace com.ixberel.portable.mef
{
    public class Mef2Builder : IMef2Builder, IDisposable
    {
        #region Fields

        IList<Assembly> initalAssemblies;
        /// <summary>
        /// Scan-only host created by GetMef2Helpers and disposed at the end of ComposeAllParts,
        /// after the composers it produced have been notified.
        /// </summary>
        CompositionHost temporaryCompositionHost;

        #endregion

        #region Constructors

        public Mef2Builder(IList<Assembly> initalAssemblies)
        {
            this.initalAssemblies = initalAssemblies;
        }

        #endregion

        #region Properties

        ContainerConfiguration Container { get; set; }

        CompositionHost Host { get; set; }

        ConventionBuilder Builder { get; set; }

        IList<Assembly> Assemblies { get; set; }

        IEnumerable<IComposer> Mef2Helpers { get; set; }

        #endregion

        #region Public Methods

        public void Dispose()
        {
            try
            {
                // Host is assigned only in CreateHost, hence the null check; disposing it also
                // breaks any IocContainer already handed to composers.
                Host?.Dispose();
                Host = null;
                Builder = null;
                Mef2Helpers = null;
            }
            catch (Exception)
            {
            }
        }

        public bool ComposeAllParts()
        {
            Container = new ContainerConfiguration();

            // Get the composers from all assemblies
            GetMef2Helpers(initalAssemblies);
            // Combine all the assemblies to register
            GetAssembliesFromMef2Helpers();
            // Get the exports definitions from composers
            GetExportsFromMef2Helpers();
            // Create the new host
            var result = CreateHost();
            // Send the notification to composers
            if (result) OnContainerHostCreated();

            //Clean-up
            temporaryCompositionHost.Dispose();
            temporaryCompositionHost = null;

            // After this the builder keeps only Host and Assemblies; a second ComposeAllParts call
            // has no initial assemblies to scan.
            initalAssemblies = null;
            Builder = null;
            Mef2Helpers = null;

            return result;
        }

        private void OnContainerHostCreated()
        {
            // All composers share one wrapper over Host, together with the merged assembly list.
            var container = new IocContainer(Host);
            foreach (var mef2Helper in Mef2Helpers)
            {
                mef2Helper.OnContainerHostCreated(container, Assemblies);
            }
        }

        bool CreateHost()
        {
            // The conventions gathered from the composers supply the export rules for types in the
            // merged Assemblies.
            Host = Container.WithAssemblies(Assemblies).WithDefaultConventions(Builder)
                               .CreateContainer();
            return true;
        }

        void GetMef2Helpers(IEnumerable<Assembly> assemblies)
        {
            var builder = new ConventionBuilder();
            // The scan requests only IComposer exports, so other types in the initial assemblies
            // are not instantiated here.
            builder.ForTypesDerivedFrom<IComposer>().Export<IComposer>();
            temporaryCompositionHost = new ContainerConfiguration().WithAssemblies(assemblies)
                                                                   .WithDefaultConventions(builder)
                                                                   .CreateContainer();
            Mef2Helpers = temporaryCompositionHost.GetExports<IComposer>();
        }

        void GetAssembliesFromMef2Helpers()
        {
            // Initial assemblies are added as given, and composer assemblies only when new: with
            // initial {A}, composers listing {A} and {A, B} add just B, giving {A, B}.
            Assemblies = new List<Assembly>(10);

            // Add the assemblies given at construction
            foreach (var assembly in initalAssemblies)
            {
                Assemblies.Add(assembly);
            }

            // Add the assemblies contained by IComposers
            foreach (var mef2Helper in Mef2Helpers)
            {
                foreach (var assembly in mef2Helper.AssembliesToRegister)
                {
                    if (!Assemblies.Contains(assembly)) Assemblies.Add(assembly);
                }
            }
        }

        void GetExportsFromMef2Helpers()
        {
            // Every composer writes into this one shared ConventionBuilder, so rules from
            // different composers accumulate in enumeration order.
            Builder = new ConventionBuilder();

            foreach (var mef2Helper in Mef2Helpers)
            {
                mef2Helper.RegisterExports(Builder);
            }
        }

        #endregion
    }
}

/*
 * Tells the MEF host which assembly to scan and how to export parts: types deriving from
 * IFlightPlanManager, IDtedProvider or IContingencyAnnotator are exported under that interface.
 */
using System.Collections.Generic;
using System.Composition.Convention;
using System.Reflection;
using com.ixberel.portable;
using com.ixberel.portable.mef;

namespace com.ixberel.pgcs.FlightPlanManager
{
    public class FlightPlanManagerComposer : IComposer
    {
        public IEnumerable<Assembly> AssembliesToRegister
        {
            get
            {
                var result = new List<Assembly>();
                result.Add(typeof(IFlightPlanManager).GetTypeInfo().Assembly);
                return result;
            }
        }

        public void OnContainerHostCreated(IIocContainer container, IEnumerable<Assembly> assembliesInContainer)
        {
           
        }

        public void RegisterExports(ConventionBuilder conventionBuilder)
        {
            // Shared gives one instance per container, so every importer of an interface in that
            // container receives the same object.
            conventionBuilder.ForTypesDerivedFrom<IFlightPlanManager>().Export<IFlightPlanManager>().Shared();
            conventionBuilder.ForTypesDerivedFrom<IDtedProvider>().Export<IDtedProvider>().Shared();
            conventionBuilder.ForTypesDerivedFrom<IContingencyAnnotator>().Export<IContingencyAnnotator>().Shared();
        }
    }
}

using System;
using System.Reflection;
using System.Collections.Generic;
using com.ixberel.portable.http;
using System.Composition;
using com.ixberel.portable.gcs;
using com.ixberel.portable.application.framework;
using Newtonsoft.Json;
using System.Linq;

using com.ixberel.portable.mef;
using System.Composition.Convention;

namespace com.ixberel.portable.mef
{
    /// <summary>
    /// Only export one of the three specific interface types here.
    /// </summary>

    [System.Composition.Export(typeof(IComposer))]
    public class VehicleManagerComposer : IComposer
    {

        #region IComposer implementation

        public IEnumerable<Assembly> AssembliesToRegister
        {
            get
            {
                return new List<Assembly>
                {

					// For our MEF, add new Assemblies to this collection.
					typeof(VehicleManagerPlugIn).GetTypeInfo().Assembly,
                };
            }
        }

        public void RegisterExports(ConventionBuilder conventionBuilder)
        {
            // One shared instance of each part of the vehicle stack.
            conventionBuilder.ForTypesDerivedFrom<IVehicleManager>().Export<IVehicleManager>().Shared();
            conventionBuilder.ForTypesDerivedFrom<IRadioManager>().Export<IRadioManager>().Shared();
            conventionBuilder.ForTypesDerivedFrom<IRadioMonitor>().Export<IRadioMonitor>().Shared();
            conventionBuilder.ForTypesDerivedFrom<IVehicleCreator>().Export<IVehicleCreator>().Shared();
            conventionBuilder.ForTypesDerivedFrom<Kveer.XBeeApi.Connection.IXBeeConnectionConfiguration>()
                .Export<Kveer.XBeeApi.Connection.IXBeeConnectionConfiguration>().Shared();
        }

        public void OnContainerHostCreated(IIocContainer container, IEnumerable<Assembly> assembliesInContainer)
        {

        }

        #endregion // IComposer implementation
		
    }
}

namespace com.ixberel.portable.mef
{
    [Export(typeof(IPlugin))]
    public class VehicleManagerPlugIn : PluginBase, IDisposable
    {
        #region Instance Data
        private readonly object syncLock = new object();
        private readonly IVehicleManager vehicleManager;
        const string EMPTY_JSON = "{}";

        public override bool Run
        {
            get { return this.run; }
            set
            {
                // This logs on every false assignment, even when the plug-in is already stopped.
                if (!value) {
                    Logger.Instance.LogMessage("VehicleManagerPlugIn stopped running.");

                }

                // The dispatcher table is set up only on a false-to-true change, so setting true
                // twice initializes once.
                if (!this.run && value) {
                    this.ConditionallyInitializeDispatcherTable();
                }

                // The manager is switched before this.run changes, so if the manager throws, the
                // plug-in keeps its old state.
                this.vehicleManager.Run = value;

                this.run = value;
            }
        }
        #endregion // Instance Data

        #region Ctor
        public VehicleManagerPlugIn(IHostDevice hostDevice, IVehicleManager vehicleManager)
        {
            // The manager is stored without a null check, so Vehicles and the Run setter need a
            // non-null manager. The parameterless constructor passes null.
            this.vehicleManager = vehicleManager;
            Attributes = new PluginAttributes("av", "pgcs", "vehicles", 1,
                "Manages all vehicles.",
                "", new Dictionary<string, string>(), "", false);
			
            this.hostDevice = hostDevice;
            // With no host device there is no touch subscription, and Dispose skips the
            // unsubscribe to match.
            if (null != hostDevice) {
                this.hostDevice.screenTouchPositionHasChanged += HostDevice_screenTouchPositionHasChanged;
            }

        }

        public VehicleManagerPlugIn() : this(null, null)
        {
        }
        #endregion // Ctor

        #region Properties
        public IEnumerable<String> Vehicles
        {
            get
            {
                return vehicleManager.ListOfVehicles;
            }
        }

        public override IPluginAttributes Attributes { get; }
        #endregion // Properties

        internal virtual string GetVehiclesAsJSON(IEnumerable<IVehicle> vehicles)
        {
            var names = new List<string>();

            foreach (var vehicle in vehicles) {
                names.Add(vehicle.DisplayName);
            }

            // ToLower applies to the whole serialized text, so the property name and every display
            // name come out lowercase. For example, names "Alpha" and "Bravo" give {"vehicles":
            // ["alpha", "bravo"]} on indented lines. An empty sequence gives an empty array, and a
            // null sequence throws.
            var json = JsonConvert.SerializeObject(new VehicleJSONHelper(names.ToArray()), Formatting.Indented).ToLower();
            return json;
        }

        internal virtual string GetVehicleStateAsJSON(IVehicle vehicle) 
        {
            return vehicle.ReceivedDataModelJson;
        }

        IVehicle GetVehicleByTag(string tag)
        {
            return null;
        }

        #region IPlugin

        public override IPlugin GetNewInstance()
        {
            // Every request gets this same instance, so Run and the subscriptions are shared by
            // all callers.
            return this;
        }

        private IHostDevice hostDevice;

        /// <summary>
        /// This shows how to setup a notification that the screen has been touched.
        /// A case can be made that the notification of touch position, with screen width and height,
        /// should be raised by all UTI plug-ins, namely the UTI (per vehicle) plug-ins.
        /// </summary>
        /// <param name="xTouchPosition">X touch position.</param>
        /// <param name="yTouchPosition">Y touch position.</param>
        /// <param name="screenWidth">Screen width.</param>
        /// <param name="screenHeight">Screen height.</param>
        void HostDevice_screenTouchPositionHasChanged(double xTouchPosition, double yTouchPosition, double screenWidth, double screenHeight)
        {
            string splitter = ":";
            var stateDict = new Dictionary<string, string>();
            // Doubles are turned to text with the current culture, so the decimal separator can
            // vary. For example, 10, 20, 800, 600 give "10:20:800:600".
            string touchPosition = xTouchPosition + splitter + yTouchPosition + splitter + screenWidth + splitter + screenHeight;
            stateDict.Add("DIRECT_DESIGNATOR_TARGET_KEY", touchPosition);

        }

        protected override void ConditionallyInitializeDispatcherTable()
        {
            int count = this.dispatcherTable.Count;
        }
        #endregion // IPlugin implementation

        #region IDisposable implementation

        public void Dispose()
        {
            this.Dispose(true);
            // Advise GC to not bother finalizing this instance, because this instance implements IDisposable interface.
            GC.SuppressFinalize(this); 
        }

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the
        /// is reclaimed by garbage collection.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // If you need thread safety, use a lock around these  
            // operations, as well as in your methods that use the resource.
            if (disposing) {

                if (this.hostDevice is IHostDevice) {
                    // Unsubscribing stops the host device from holding this instance and calling
                    // it after disposal.
                    this.hostDevice.screenTouchPositionHasChanged -= HostDevice_screenTouchPositionHasChanged;
                }
            }
        }

        /// <summary>
        /// Finalize. Garbage collected when this class is abandoned.
        /// </summary>
        ~VehicleManagerPlugIn()
        {
            // The finalizer passes false, so the host device is not touched during finalization.
            Dispose(false);
        }
        #endregion // IDisposable implementation
    }

    public class VehicleJSONHelper
    {
        public VehicleJSONHelper(string[] vehicles)
        {
            Vehicles = vehicles;
        }

        public string[] Vehicles { get; }
    }
}

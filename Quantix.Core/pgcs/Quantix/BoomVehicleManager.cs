/*
 * Passes a vehicle removal reported by a radio monitor on to the base handling only when the
 * vehicle is known and not bound to this GCS; run-state changes are ignored.
 */
namespace com.ixberel.pgcs.Quantix
{
   #region Using Statements
   using com.ixberel.portable.gcs;
   #endregion

   public class BoomVehicleManager : VehicleManagerBase
   {
      #region Public Constructors
      public BoomVehicleManager(IRadioManager radioManager, IVehicleCreator vehicleCreator)
         : base(radioManager, vehicleCreator)
      {
      }
      #endregion

      protected override void OnRunStateChanged(bool run)
      {
      }

      protected override void OnVehicleRemovalDetected(int radioMonitorId, IRadio radio, string vehicleName)
      {
         // Do not remove the vehicle if it is bound to this GCS
         IVehicle vehicle = GetVehicle(vehicleName);
         // An unknown vehicle name is not passed to the base handling, so nothing is removed.
         if (vehicle != null)
         {
            // The bound state is compared as a string, so a missing or non-string property gives
            // null, fails the match and lets removal proceed.
            if ((vehicle.GetReceivedDataModelProperty("vehicle_bound_state") as string) != BoundState.BOUND_TO_THIS_GCS.ToString())
            {
               base.OnVehicleRemovalDetected(radioMonitorId, radio, vehicleName);
            }
         }
      }
   }
}

/*
 * Declares the settable camera, vehicle, arc-point and VTOL transition parameters that route
 * planning reads, and IZoneRouter.GetRoute takes an instance as its zoneRouteConstraints argument.
 * Most values are integers, but field of view, camera AGL, grade and the two distance limits are
 * doubles.
 */
namespace com.ixberel.portable.geo.zone
{
  public interface IZoneRouteConstraints
  {
    double CameraFieldOfView { get; set; }
    double CameraAgl { get; set; }
    int CameraDesiredSegmentOverlap { get; set; }
    int VehicleMinTurningRadius { get; set; }
    string VehicleHint { get; set; }
    int VehicleImageCaptureOnMinStabilizationDistance { get; set; }
    int ArcPointsModulus { get; set; }
    int MaxArcPointRadialSeparation { get; set; }
    int VehicleMinSegmentLength { get; set; }
    int VehicleKeepInZonePad { get; set; }
    double VehicleMaxGrade { get; set; }
    double VehicleMaxDistance { get; set; }
    double VehicleTakeoffToAreaOfInterestMaxDistance { get; set; }
    int VtolForwardFlightTransitionDistance { get; set; }
    int VtolHoverTransitionDistance { get; set; }
    int VtolTakeOffAgl { get; set; }
    int VtolForwardFlightTransitionAgl { get; set; }
    int VtolHoverTransitionAgl { get; set; }
    int VtolPostForwardFlightTargetAgl { get; set; }
    int VtolPreHoverTargetAgl { get; set; }
  }
}

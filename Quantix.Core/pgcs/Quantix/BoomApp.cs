using System.Reflection;
using com.ixberel.portable.application.framework;

namespace com.ixberel.pgcs.Quantix
{
	/// <summary>
	/// Route planning limits, each with a default and each settable. Overlaps are fractions of 1
	/// (.600 = 60%, .85 = 85%). VehicleMaxDistance is in metres (60000 = 60 km).
	/// </summary>
	public class ZoneRouteConstraints
	{
		public double CameraFieldOfView { get; set; } = 60;
		public double CameraAgl { get; set; } = 110;

		// 60.3% side overlap =783'
		// 60% side overlap =789'
		// 59% side overlap =796'
		// 58% side overlap = 802'
		// 57% side overlap = 810'
		// 56% side overlap = 816'
		// 55% side overlap = 823'
		public double CameraDesiredSideOverlap { get; set; } = .600;	//CRAP sensor smallest is currently 783'

		// 85% = 290'
		// 80% = 345'
		// 75% = 400'
		public double CameraDesiredForwardOverlap { get; set; } = .85; //CRAP smallest is 290'

		// KEEP IN ZONE PAD!!!!!!!!!!!!!!!!
		// This should be wing span + payload ball size + collision buffer zone
		public int VehicleMinTurningRadius { get; set; } = 65;	//Size of ball
		public int VehicleImageCaptureOnMinStabilizationDistance { get; set; } = 120;
		// This is wing span + minimum turn radius + keepoutzone size + collision buffer zone (Take Max)
		public int VehicleKeepInZonePad { get; set; } = 350;	//Wingspan + sum(ball) + faa max penetration distance + additional safeguard

		// Boomerang should not exceed 10 degrees incline or 10 degrees decline
		public double VehicleMaxGrade { get; set; } = 10.0;
		
		// Boomerang should stay within 60Km of command and control per DJI
		public double VehicleMaxDistance { get; set; } = 60000;

		// Takeoff needs to be close to area of interest so we can find terrain
		public double VehicleTakeoffToAreaOfInterestMaxDistance { get; set; } = 2000.00;

		/// <summary>
		/// Unlike its neighbours this is a field, not a property, so code that reflects over
		/// properties alone will not see it.
		/// </summary>
		public int VehicleCollisionBuffer = 20;

		public int VtolForwardFlightTransitionDistance { get; set; } = 150;
		public int VtolHoverTransitionDistance { get; set; } = 150;

		public int VtolTakeOffAgl { get; set; } = 10;

		public int VtolForwardFlightTransitionAgl { get; set; } = 40;
		
		public int VtolHoverTransitionAgl { get; set; } = 40;
	}

	public class BoomApp : ApplicationBase
	{
		public const string MAIN_PAGE = "index.html";

		public BoomApp(ILocale locale, IUiControl uiControl) : 
			base(typeof(BoomApp).GetTypeInfo().Assembly,
				"com.ixberel.pgcs.Quantix.BoomApp.zip",
				null,
				"av", "pgcs", "boomerang", "Boom App",
				"boom")
		{
			this.uiControl = uiControl;

			uiControl.Dock = EnumDock.FILL;
			uiControl.Visible = true;

			// Joined by plain concatenation, so BaseUrl must already end in a separator for the
			// page to resolve beneath it.
			HomePageUrl = UrlAttributes.BaseUrl + MAIN_PAGE;
		}
	}
}

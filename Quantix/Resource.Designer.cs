#pragma warning disable 1591

namespace com.ixberel.pgcs.Quantix {
	
	
	/// <summary>
	///  Auto generated container for Android resource ids and resource types defined in
	///  this and included class libraries.
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public partial class Resource {
		
		
		static Resource() {
			Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public static void UpdateIdValues() {
			global::com.ixberel.ftp.Resource.String.ApplicationName = global::com.ixberel.pgcs.Quantix.Resource.String.ApplicationName;
			global::com.ixberel.ftp.Resource.String.Hello = global::com.ixberel.pgcs.Quantix.Resource.String.Hello;
			global::com.ixberel.wifi.Resource.String.ApplicationName = global::com.ixberel.pgcs.Quantix.Resource.String.ApplicationName;
			global::com.ixberel.wifi.Resource.String.Hello = global::com.ixberel.pgcs.Quantix.Resource.String.Hello;
		}
		
		public partial class Attribute {
			
			static Attribute() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}
		
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public partial class Color {
			
			public const int blue_background = 2131099648;
			
			static Color() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Color() {
			}
		}
		
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public partial class Drawable {
			
			// aapt resource value: 0x7f020000
			public const int ic_notification = 2130837504;
			
			// aapt resource value: 0x7f020001
			public const int Quantix_trans = 2130837505;
			
			// aapt resource value: 0x7f020002
			public const int QuantixIcon = 2130837506;
			
			// aapt resource value: 0x7f020003
			public const int QuantixLoading = 2130837507;
			
			static Drawable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable() {
			}
		}

		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public partial class Id {
			
			public const int notifiation_image = 2131230724;
			
			public const int notification_cancel_button = 2131230726;
			
			public const int notification_message = 2131230725;
			
			public const int root_empty_gui = 2131230723;
			
			public const int root_eng_gui = 2131230721;
			
			public const int root_main_gui = 2131230722;
			
			public const int viewFlipper = 2131230720;
			
			public const int engGUIFrame = 2131230727;
			
			public const int mainFrame = 2131230728;
			
			static Id() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Id() {
			}
		}
		
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public partial class Layout {
			
			// aapt resource value: 0x7f030000
			public const int Main = 2130903040;
			
			// aapt resource value: 0x7f030001
			public const int SplashScreen = 2130903041;
			
			// aapt resource value: 0x7f030002
			public const int upload_progress = 2130903042;
			
			// aapt resource value: 0x7f030003
			public const int activity_main = 2130903043;
			
			static Layout() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Layout() {
			}
		}

		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public partial class String {
			
			public const int ApplicationName = 2131034114;
			
			public const int Cancel = 2131034122;
			
			public const int CompletedFlightsFound = 2131034123;
			
			public const int CompletedFlightsFoundDesc = 2131034124;
			
			public const int CompletedFlightsFoundDescShort = 2131034142;
			
			public const int DiskSpaceLow = 2131034131;
			
			public const int DiskSpaceLowTitle = 2131034130;
			
			public const int Hello = 2131034113;
			
			public const int NewFlightsFound = 2131034125;
			
			public const int NewFlightsFoundDesc = 2131034126;
			
			public const int NewFlightsFoundDescShort = 2131034143;
			
			public const int OK = 2131034121;
			
			public const int PermissionsDialogMessage = 2131034119;
			
			public const int PermissionsDialogMessage2 = 2131034120;
			
			public const int PortraitModeOnly = 2131034129;
			
			public const int SDCard = 2131034115;
			
			public const int SdCardPermissions = 2131034118;
			
			public const int UsDrivePermissions = 2131034117;
			
			public const int UsbDrive = 2131034116;
			
			public const int WriteSystemSettingsMessage = 2131034128;
			
			public const int WriteSystemSettingsTitle = 2131034127;
			
			public const int cancel_upload = 2131034135;
			
			public const int deleting_flight_desc = 2131034141;
			
			public const int deleting_flight_title = 2131034140;
			
			public const int finished_flights_detected = 2131034134;
			
			public const int library_name = 2131034112;
			
			public const int notification_detected_upload_candidate = 2131034132;
			
			public const int permission_req_notification = 2131034137;
			
			public const int permission_req_notification_short = 2131034136;
			
			public const int tap_to_begin = 2131034133;
			
			public const int uploading_flight_desc = 2131034139;
			
			public const int uploading_flight_title = 2131034138;
			
			public const int ExternalStoragePermission = 2131034144;
			
			public const int IfYouSelectCancelOperationWill = 2131034145;
			
			public const int InternalStorageWarningMessage = 2131034146;
			
			public const int InternalStorageWarningTitle = 2131034147;
			
			public const int MessageNeedPermission = 2131034148;
			
			public const int No = 2131034149;
			
			public const int PermissionNeeded_LogLocation_Body = 2131034150;
			
			public const int PermissionNeeded_LogLocation_Title = 2131034151;
			
			public const int SdCard_IsAdded = 2131034152;
			
			public const int UsbDriveDetectedPermission = 2131034153;
			
			public const int UsbDrive_IsAdded = 2131034154;
			
			public const int Yes = 2131034155;
			
			static String() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private String() {
			}
		}

		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public partial class Style {
			
			public const int Theme_Splash = 2131165184;
			
			static Style() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
		
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public partial class Xml {
			
			public const int xbee_device_filter = 2130968576;
			
			static Xml() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Xml() {
			}
		}
	}
}
#pragma warning restore 1591

namespace com.ixberel.pgcs.Quantix
{
	/// <summary>
	/// The app's view of the vehicles: the one selected for the pages, binding to it, and the
	/// background push of vehicle status to the main page.
	/// </summary>
	public interface IAppVehicleManager
	{
		string SelectedVehicleName { get; }

		void BindVehicle(string vehicleName);

		void SelectVehicle(string vehicleName);

		bool Run { get; set; }

		/// <summary>
		/// When set, the vehicle list is pushed to the main page too.
		/// </summary>
		bool GetAllVehiclesEnabled { get; set; }
	}
}

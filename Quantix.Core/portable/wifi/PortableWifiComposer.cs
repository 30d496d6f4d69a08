using System.Collections.Generic;
using System.Composition.Convention;
using System.Reflection;
using com.ixberel.portable.mef;

namespace com.ixberel.portable.wifi
{
	/// <summary>
	/// Exports the Wi-Fi manager as one shared instance, since the device has one radio.
	/// </summary>
	public class PortableWifiComposer : IComposer
	{
		public IEnumerable<Assembly> AssembliesToRegister
		{
			get { return new List<Assembly> (); }
		}

		public void OnContainerHostCreated (IIocContainer container, IEnumerable<Assembly> assembliesInContainer)
		{
		}

		public void RegisterExports (ConventionBuilder conventionBuilder)
		{
			conventionBuilder.ForTypesDerivedFrom<IWifiManager> ()
				.Export<IWifiManager> ().Shared ();
		}
	}
}

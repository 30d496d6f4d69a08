// Stand-in for Mono.Android: Android.Runtime (JniHandleOwnership, ResourceIdManager), and the reader of
// the QUANTIX_* settings through which the stand-in gets what a device or its user would supply.
namespace Android.Runtime
{
	public enum JniHandleOwnership
	{
	}

	/// <summary>
	/// The generated resource classes call this from their static constructors; the stand-in keeps
	/// the ids they declare, so there is nothing to update.
	/// </summary>
	public static class ResourceIdManager
	{
		public static void UpdateIdValues()
		{
		}
	}
}

namespace Android
{
	/// <summary>
	/// Reads what a device would supply from a QUANTIX_* setting: numbers separated by commas.
	/// </summary>
	internal static class StandIn
	{
		internal static string Setting(string name)
		{
			return System.Environment.GetEnvironmentVariable(name);
		}

		/// <summary>
		/// The setting's numbers, or null when it is unset or does not hold count numbers.
		/// </summary>
		internal static double[] Numbers(string name, int count)
		{
			var parts = (Setting(name) ?? "").Split(',');
			var numbers = new double[parts.Length];
			for (int i = 0; i < parts.Length; i++)
			{
				if (!double.TryParse(parts[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out numbers[i]))
				{
					return null;
				}
			}
			return numbers.Length == count ? numbers : null;
		}
	}
}

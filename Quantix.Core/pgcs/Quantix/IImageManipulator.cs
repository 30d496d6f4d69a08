using System.IO;

namespace com.ixberel.pgcs.Quantix
{
	public enum ColorMapType
	{
		NDVI
	}

	/// <summary>
	/// Image work the host device does for the flight imagery: each call reads the image from one
	/// stream and writes the result to the other.
	/// </summary>
	public interface IImageManipulator
	{
		void ApplyColorMap(Stream inStream, Stream outStream, ColorMapType colorMapType);

		/// <summary>
		/// Keeps every subSample-th pixel in each direction.
		/// </summary>
		void ScaleDownImageResolution(Stream inStream, Stream outStream, int subSample);
	}
}

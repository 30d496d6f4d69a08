namespace com.ixberel.pgcs.Quantix.FileSystemUtils
{
	/// <summary>
	/// One image of a flight, as listed in the card's Images/img_manifest.json: its file, type
	/// ("RGB" or "NDVI"), number, center and four corners. North, South, East and West hold the
	/// numbers of the neighbouring images of the same type, -1 for none.
	/// </summary>
	public class ImageMetadata
	{
		public string FileName { get; set; }
		public string ImageType { get; set; }
		public int ImageNumber { get; set; }
		public double CenterLatitude { get; set; }
		public double CenterLongitude { get; set; }
		public double Corner1Latitude { get; set; }
		public double Corner1Longitude { get; set; }
		public double Corner2Latitude { get; set; }
		public double Corner2Longitude { get; set; }
		public double Corner3Latitude { get; set; }
		public double Corner3Longitude { get; set; }
		public double Corner4Latitude { get; set; }
		public double Corner4Longitude { get; set; }
		public int North { get; set; } = -1;
		public int South { get; set; } = -1;
		public int East { get; set; } = -1;
		public int West { get; set; } = -1;
		public bool NeighboringImagesFound { get; set; }

		/// <summary>
		/// Where the image was cached, relative to the quick-look zoom URL prefix.
		/// </summary>
		public string CachedImagePath { get; set; }
	}
}

namespace com.ixberel.pgcs.Quantix
{
	/// <summary>
	/// The two image caches in isolated storage: quick looks of a flight and single images zoomed
	/// from its card.
	/// </summary>
	public enum CacheType
	{
		QuickLook,
		QuickLookZoom
	}
}

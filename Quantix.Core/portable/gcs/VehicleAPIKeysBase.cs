namespace com.ixberel.portable.gcs
{
    /// <summary>
    /// Base of the key-string constants a vehicle family defines for its data models.
    /// </summary>
    public class VehicleAPIKeysBase
    {
    }
}

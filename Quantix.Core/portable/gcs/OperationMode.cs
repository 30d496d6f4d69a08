/*
 * Lists three operation modes; OFF, being first, is the default value zero.
 */
namespace com.ixberel.portable.gcs
{
    public enum OperationMode
    {
        OFF,
        RVT,
        Control
    }
}

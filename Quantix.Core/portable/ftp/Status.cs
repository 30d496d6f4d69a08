/*
 * Operation result; Ok and Success equal SUCCESS, and Error equals FAILURE.
 */
namespace com.ixberel.portable.ftp
{
    public enum Status
    {
        SUCCESS, FAILURE,
        Ok = SUCCESS, Success = SUCCESS, Error = FAILURE
    }
}

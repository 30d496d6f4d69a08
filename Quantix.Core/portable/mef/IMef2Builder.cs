/*
 * Builds the composition container; ComposeAllParts reports whether the host was created.
 */
namespace com.ixberel.portable.mef
{
    public interface IMef2Builder
    {
        bool ComposeAllParts();
    }
}

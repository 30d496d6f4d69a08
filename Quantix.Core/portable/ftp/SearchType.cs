/*
 * Two search modes, each with an alias name that shares its value.
 */
namespace com.ixberel.portable.ftp
{
    public enum SearchType
    {
        ALL,
        SINGLE,
        AllDirectoriesAndFiles = ALL, Directories = SINGLE
    }
}

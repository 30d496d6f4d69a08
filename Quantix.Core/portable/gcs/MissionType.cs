/*
 * Lists the two mission kinds: standard and grid search.
 */
namespace com.ixberel.portable.gcs
{
    public enum MissionType
    {
        Standard,
        GridSearch
    }
}

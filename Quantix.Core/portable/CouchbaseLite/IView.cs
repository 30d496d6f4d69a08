/*
 * Contract for a view that hands out ICbQuery instances.
 */
namespace com.ixberel.portable.CouchbaseLite
{
    public interface IView
    {
        ICbQuery CreateQuery();
    }
}

namespace com.ixberel.portable.services
{
    // The maptile files import this namespace; none of the types they use lives in it.
}

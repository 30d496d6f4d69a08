namespace com.ixberel.pgcs.Quantix
{
    /// <summary>
    /// A quarter of a bounding box. The four corners are 0 to 3, since they index the coverage
    /// columns; None matches no quarter.
    /// </summary>
    public enum BoundingBoxCorner
    {
        NorthEast,
        NorthWest,
        SouthEast,
        SouthWest,
        None
    }
}

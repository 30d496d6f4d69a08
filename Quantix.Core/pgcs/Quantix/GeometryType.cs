namespace com.ixberel.pgcs.Quantix
{
    /// <summary>
    /// The kind of a geometry, one for each GeometryDefinition class.
    /// </summary>
    public enum GeometryType
    {
        AreaDefinition,
        PathDefinition,
        KeepOutDefinition
    }
}

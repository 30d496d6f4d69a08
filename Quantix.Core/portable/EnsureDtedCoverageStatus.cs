namespace com.ixberel.portable
{
    /// <summary>
    /// Progress of making sure terrain (DTED) coverage exists for a box.
    /// </summary>
    public enum EnsureDtedCoverageStatus
    {
        NotChecked,
        Empty,
        Failed,
        Downloaded,
        Ready
    }
}

namespace JavaUtils
{
    /// <summary>
    /// Whether a method or link is traced; parsed from the Trace column's text.
    /// </summary>
    public enum TraceStatus
    {
        Undefined,
        Yes,
        No,
        Maybe
    }
}

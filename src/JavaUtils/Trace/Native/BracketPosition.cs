namespace JavaUtils.Trace.Native
{
  /// <summary>
  /// Where the enter or exit code stands in a free-style line; parsed from an ini rule.
  /// </summary>
  public enum BracketPosition
  {
    Prefix,
    Suffix,
    Middle
  }
}

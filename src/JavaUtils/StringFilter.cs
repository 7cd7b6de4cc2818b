using System.Collections.Generic;

namespace JavaUtils
{
  /// <summary>
  /// Accepts the included names; with nothing included, every name gets the default answer.
  /// </summary>
  public class StringFilter
  {
    private bool _acceptsWhenEmpty;
    private List<string> _names = new List<string>();

    public StringFilter(bool acceptsWhenEmpty)
    {
      _acceptsWhenEmpty = acceptsWhenEmpty;
    }

    public void Include(string name)
    {
      _names.Add(name);
    }

    public bool Accepts(string name)
    {
      if (_names.Count == 0)
        return _acceptsWhenEmpty;
      return _names.Contains(name);
    }
  }
}

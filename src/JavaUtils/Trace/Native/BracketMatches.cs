/*
 * Keeps bracket matches sorted each time one is added through the four-argument Add: longer
 * combined enter and exit codes come first, and on equal length a Suffix match goes first. The
 * inherited Add does not re-sort.
 */
using System;
using System.Collections.Generic;

namespace JavaUtils.Trace.Native
{
  public class BracketMatches : List<BracketMatch>, IComparer<BracketMatch>
  {
    public void Add(BracketPosition position, string enterCode, string exitCode, int codeCutLimit)
    {
      Add(new BracketMatch(position, enterCode, exitCode, codeCutLimit));
      this.Sort(this);
    }

    public int Compare(BracketMatch x, BracketMatch y)
    {
      int result = -(x.EnterCode.Length + x.ExitCode.Length - (y.EnterCode.Length + y.ExitCode.Length));
      if (result == 0)
      {
        if (x.Position == y.Position)
        {
          return 0;
        }
        if (x.Position == BracketPosition.Suffix)
        {
          return -1;
        }

        return 1;
      }

      return result;
    }
  }
}

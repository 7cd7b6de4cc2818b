/*
 * Describes one pair of enter and exit codes for native trace text and tests whether a token
 * carries a given code as a prefix, as a suffix or in the middle. Match reports the rest of the
 * token with the code removed, trimmed except in the middle case, and applies the code cut limit
 * to decide how much of the code is removed.
 */
using System;

namespace JavaUtils.Trace.Native
{
  public class BracketMatch
  {
    private string _enterCode;
    private string _exitCode;
    private BracketPosition _position;
    private int _codeCutLimit;

    public BracketMatch(
      BracketPosition position,
      string enterCode,
      string exitCode,
      int codeCutLimit
    )
    {
      _position = position;
      _enterCode = enterCode;
      // Null codes become empty strings, so the length sums in BracketMatches and the checks below
      // work on strings.
      if (_enterCode == null)
      {
        _enterCode = "";
      }
      _exitCode = exitCode;
      if (_exitCode == null)
      {
        _exitCode = "";
      }
      _codeCutLimit = codeCutLimit;
    }

    public BracketPosition Position
    {
      get
      {
        return _position;
      }
    }

    public string EnterCode
    {
      get
      {
        return _enterCode;
      }
    }

    public string ExitCode
    {
      get
      {
        return _exitCode;
      }
    }

    /// <summary>
    /// Equal enter and exit codes, including two empty ones, make this true.
    /// </summary>
    public bool OrderingMatters
    {
      get
      {
        return _enterCode == _exitCode;
      }
    }

    public bool BothBracketsValid
    {
      get
      {
        return !string.IsNullOrEmpty(_enterCode) && !string.IsNullOrEmpty(_exitCode);
      }
    }

    public bool Match(
      string token,
      string bracket,
      out string reminder
    )
    {
      reminder = null;
      // A null or empty bracket never matches.
      if (string.IsNullOrEmpty(bracket))
      {
        return false;
      }

      int bracketLength = bracket.Length;
      int cutBracketLength = 0;
      // A positive limit keeps only the first limit characters as the bracket. A negative limit
      // keeps length+limit characters of the bracket's own text, those at the token's edge, in
      // the reminder; a 5-character bracket with limit -2 keeps 3.
      if (_codeCutLimit > 0 && bracketLength > _codeCutLimit)
      {
        bracketLength = _codeCutLimit;
      }
      else if (_codeCutLimit < 0 && (bracketLength + _codeCutLimit) > 0)
      {
        cutBracketLength = bracketLength + _codeCutLimit;
        bracketLength = 0;
      }

      switch (_position)
      {
        case BracketPosition.Prefix:
          // Example with bracket "ENTER" and token "ENTER foo": limit 0 gives "foo", limit 2
          // removes only "EN" and gives "TER foo", and limit -2 keeps "ENT" and gives "ENT foo".
          if (token.StartsWith(bracket))
          {
            if (cutBracketLength > 0)
            {
              reminder = (
                token.Substring(bracketLength, cutBracketLength).Trim() +
                " " +
                token.Substring(bracket.Length).Trim()
              ).Trim();
            }
            else
            {
              reminder = token.Substring(bracketLength).Trim();
            }
            return true;
          }
          return false;
        case BracketPosition.Suffix:
          // A trailing "-" left in the rest is dropped: "foo-EXIT" with bracket "EXIT" and limit 0
          // gives "foo".
          if (token.EndsWith(bracket))
          {
            if (cutBracketLength > 0)
            {
              reminder = (
                token.Substring(0, token.Length - bracket.Length).Trim() +
                " " +
                token.Substring(token.Length - cutBracketLength).Trim()
              ).Trim();
            }
            else
            {
              reminder = token.Substring(0, token.Length - bracketLength).Trim();
            }
            if (reminder.EndsWith("-"))
            {
              reminder = reminder.Substring(0, reminder.Length - 1).Trim();
            }
            return true;
          }
          return false;
        case BracketPosition.Middle:
          // The middle case removes the first occurrence without trimming and ignores the cut
          // limit.
          int position = token.IndexOf(bracket);
          if (position < 0)
          {
            return false;
          }
          reminder = token.Substring(0, position) + token.Substring(position + bracket.Length);
          return true;
        default:
          throw new NotImplementedException();
      }
    }
  }
}

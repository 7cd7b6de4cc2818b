/*
 * Converts a text trace log of thread calls into one of several outputs: an indented plain log,
 * CSV, an Excel sheet, an Access table, or a set of GraphML call graphs plus a cross-reference
 * sheet. Execute reads the file twice. The first pass counts lines and keeps a short preview,
 * which picks a LogNormalizer. The second pass rewrites each line through that normalizer, splits
 * it at its first marker character, and feeds the result into per-thread ThreadFlows. The instance
 * fields hold the word list, the single-threaded log filter and the plain-log writer state, and
 * are only valid during one Execute call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Data;

namespace JavaUtils.Trace
{
  public class Decoder
  {
    /// <summary>
    /// Format keys that Execute compares case-sensitively with == against its outputFormat
    /// argument.
    /// </summary>
    public class OutputFormats
    {
      public const string CommaSeparatedValues = "csv";
      public const string Excel = "xls";
      public const string Access = "mdb";
      public const string Log = "log";
      public const string PlainLog = "compare";

      /// <summary>
      /// Prefixes a dot, so "xls" gives ".xls".
      /// </summary>
      public static string GetExtension(string outputFormat)
      { return "." + outputFormat; }
    }

    /// <summary>
    /// Per-thread state used while writing table rows: it remembers an excluded internal call
    /// (Level and Value) whose inner entries are hidden, and whether the thread's synthetic first
    /// row was written.
    /// </summary>
    private class EntryBlock
    {
      public int Level;
      public string Value;
      public bool Initialized;
      public ThreadFlow Flow;

      /// <summary>
      /// A block is active while Value holds text. Assigning false clears Value; assigning true
      /// throws NotImplementedException.
      /// </summary>
      public bool Active
      {
        get { return !string.IsNullOrEmpty(Value); }
        set
        {
          if (value)
            throw new NotImplementedException();
          else
            Value = null;
        }
      }

      public EntryBlock(ThreadFlow flow)
      { Flow = flow; }
    }

    /// <summary>
    /// Base normalizer: returns each line unchanged and reports relative time, which Execute copies
    /// into the table log and the plain-log stamper.
    /// </summary>
    private class LogNormalizer
    {
      public bool UseRelativeTime = true;

      public LogNormalizer(bool useRelativeTime)
      { UseRelativeTime = useRelativeTime; }

      public virtual string Translate(string line)
      { return line; }
    }

    /// <summary>
    /// Rewrites tab-separated lines (date, time, rest) into the "stamp:Thread-name!text" shape that
    /// the Execute loop parses.
    /// </summary>
    private class JavaInstallerNormalizer : LogNormalizer
    {
      private const string Digits = "0123456789";

      private bool _parseAllLines;

      /// <summary>
      /// Accepts when the first preview line holds at least two tab characters. A null or empty
      /// preview is rejected.
      /// </summary>
      public static bool Accepts(List<string> preview)
      {
        if (preview == null || preview.Count == 0)
          return false;
        string line = preview[0];
        int i = line.IndexOf('\t');
        if (i < 0)
          return false;
        i = line.IndexOf('\t', i + 1);
        if (i < 0)
          return false;
        return true;
      }

      public JavaInstallerNormalizer(bool useRelativeTime, bool parseAllLines)
        : base(useRelativeTime)
      { _parseAllLines = parseAllLines; }

      /// <summary>
      /// Returns the text before the first terminator and leaves only the text after it in line.
      /// For example, Cut on "12:34:56" with ":" returns "12" and leaves "34:56". With no
      /// terminator, it returns the whole line and empties it.
      /// </summary>
      private static string Cut(ref string line, string terminator)
      {
        string text;
        int i = line.IndexOf(terminator);
        if (i < 0)
        {
          text = line;
          line = "";
        }
        else
        {
          text = line.Substring(0, i);
          line = line.Substring(i + terminator.Length);
        }
        return text;
      }

      /// <summary>
      /// True only when index lies inside a non-empty line and the character there is one of the
      /// given characters.
      /// </summary>
      private static bool CharAt(string line, int index, string characters)
      {
        if (string.IsNullOrEmpty(line))
          return false;
        if (index < 0 || index >= line.Length)
          return false;
        foreach (char chr in characters)
          if (chr == line[index])
            return true;
        return false;
      }

      /// <summary>
      /// Empty lines pass through unchanged. int.Parse throws on non-numeric hour, minute or second
      /// fields, and the Execute loop reports that error with its line number.
      /// </summary>
      public override string Translate(string line)
      {
        if (string.IsNullOrEmpty(line))
          return line;
        string date = Cut(ref line, "\t");
        bool hasMSec = false;
        // The second tab-separated field is the clock time, split at colons into hours, minutes
        // and seconds.
        string time = Cut(ref line, "\t");
        string hrs = Cut(ref time, ":");
        string min = Cut(ref time, ":");
        string sec = time;
        string timestamp;
        // A fractional part is recognised only when the text after the second tab starts with a
        // dot and four digits.
        if (CharAt(line, 0, ".") && CharAt(line, 1, Digits) && CharAt(line, 2, Digits) && CharAt(line, 3, Digits) && CharAt(line, 4, Digits))
        {
          hasMSec = true;
          // The fraction runs up to the first space, without the dot. For ".1234", timestamp is
          // "1234", and 1234 / 10 gives 123 ms.
          timestamp = Cut(ref line, " ").Replace(".", "");
        }
        else
        {
          timestamp = "0";
        }
        date = JavaUtils.Trace.Log.TimeStamper.ConvertTimestamp(int.Parse(hrs), int.Parse(min), int.Parse(sec), int.Parse(timestamp) / 10);
        if (hasMSec)
        {
          // The text up to the first "]" is discarded, and the next bracketed part is the thread
          // name. Spaces and "[" are removed and ":" and "!" become "_", so the name cannot break
          // the later split at ":" and "!".
          Cut(ref line, "]");
          string thread = Cut(ref line, "]").Replace(" ", "").Replace("[", "").Replace(":", "_").Replace("!", "_");
          // The "!" is DontParseSymbol, so Execute treats the rest as free-style text for the
          // parser rules.
          return date + ":Thread-x" + thread + "!" + line;
        }
        // Lines without a fraction go to a shared anonymous thread. The extra "!" in the second
        // form makes the descriptor start with DontParseSymbol, so, unless Normalize removes it,
        // the text is logged without parsing.
        if (_parseAllLines)
          return date + ":Thread-xAnonymous!" + line;
        else
          return date + ":Thread-xAnonymous!!" + line;
      }
    }

    /// <summary>
    /// Byte count sampled by the binary check; Execute also keeps 512 / 50 = 10 preview lines.
    /// </summary>
    private const int FilePreviewBufferLength = 512;
    /// <summary>
    /// Marker for free-style text lines, beside the call markers "&gt;" and "&lt;" and the value
    /// marker "=".
    /// </summary>
    private const string DontParseSymbol = "!";
    /// <summary>
    /// Loaded at the start of Execute and disposed in its outer finally; DecodeWord reads it.
    /// </summary>
    private WordList words;

    /// <summary>
    /// Filled by LoadLogsInfo with file names; CreateNormalizer asks it whether a log should have
    /// all its lines parsed.
    /// </summary>
    private StringFilter _singleThreadedLogs;

    /// <summary>
    /// Open only for the "log" and "compare" formats; the Log overloads write nothing while it is
    /// null.
    /// </summary>
    private TextWriter _logWriter;
    private JavaUtils.Trace.Log.TimeStamper _logStamper;
    private bool _logStamps;
    private int _idDigits;

    /// <summary>
    /// Returns the smaller non-negative index between the candidate and the first match of pattern,
    /// so chained calls find the earliest of several markers. In "T:Thread-1&gt;f=x", "&gt;" at 10
    /// wins over "=" at 12.
    /// </summary>
    private static int GetNearestPosition(int lastPositionCandidate, string text, string pattern)
    {
      int p = text.IndexOf(pattern);
      if (p < 0)
        return lastPositionCandidate; /* not found */
      if (lastPositionCandidate < 0)
        return p; /* nothing to cut */
      if (p < lastPositionCandidate)
        return p; /* closer symbol */
      return lastPositionCandidate; /* current position is closer */
    }

    /// <summary>
    /// Empty files count as binary. The byte scan runs only when GetEncoding returns
    /// Encoding.Default; any other result is treated as text.
    /// </summary>
    private static bool IsBinaryOrEmpty(string fileName)
    {
      using (Stream stream = File.OpenRead(fileName))
      {
        /* check for empty */
        if (stream.Length == 0)
          return true;

        /* check for binary */
        if (System.Text.FileStream.GetEncoding(stream, Encoding.Default) == Encoding.Default)
        {
          int length = FilePreviewBufferLength;
          if (stream.Length < length)
            length = (int)stream.Length;
          byte[] buffer = new byte[length];
          length = stream.Read(buffer, 0, length);
          // More than three bytes above 127 in the sample mark the file as binary.
          int binSum = 0;
          for (int i = 0; i < length; i++)
          {
            if (buffer[i] > 127) /* ASCII codes above it are extended character sets that can be represented as is */
            {
              binSum++;
              if (binSum > 3) /* allow some occasional extended ANSII characters as quotes and such, marked errornously as text files */
                return true;

              continue;
            }

            // One control byte other than tab, line feed, form feed or carriage return marks the
            // file as binary.
            if (buffer[i] < 32) /* ASCII control chars from 0 to 31 can show up in binary files only */
            {
              switch (buffer[i])
              {
                case 9: /* tabulation */
                case 10: /* line feed */
                case 12: /* form feed */
                case 13: /* return */
                  continue;
              }
              return true;
            }
          }
          return false;
        }
        return false;
      }
    }

    /// <summary>
    /// Any exception while opening or reading, such as a missing file, yields false.
    /// </summary>
    public static bool IsValid(string fileName)
    {
      try
      { return !IsBinaryOrEmpty(fileName); }
      catch (Exception)
      { return false; }
    }

    /// <summary>
    /// Turns comma-separated hex numbers into a decimal list: "1f,a" gives "[31,10]". Null or empty
    /// input gives "[]".
    /// </summary>
    private static string HexArray(string hexes)
    {
      StringBuilder result = new StringBuilder();
      result.Append("[");
      if (!string.IsNullOrEmpty(hexes))
      {
        bool first = true;
        foreach (string item in hexes.Split(','))
        {
          if (!first)
            result.Append(",");
          first = false;
          result.Append(int.Parse(item, System.Globalization.NumberStyles.HexNumber).ToString());
        }
      }
      result.Append("]");
      return result.ToString();
    }

    private static string ColumnName(string s)
    { return s.Replace("-", ""); }

    /// <summary>
    /// A leading "#" means a hex index into the word list: "#1A" looks up entry 26, and a null
    /// lookup throws. Other descriptors are returned as they are.
    /// </summary>
    private string DecodeWord(string descriptor)
    {
      if (descriptor.StartsWith("#"))
      {
        string result = words.At(int.Parse(descriptor.Substring(1), System.Globalization.NumberStyles.HexNumber));
        if (result == null)
          throw new ArgumentException(string.Format("Wrong descriptor \"{0}\"", descriptor));
        return result;
      }
      else
        return descriptor;
    }

    /// <summary>
    /// Static entry point that runs a fresh Decoder, so the per-run fields never carry over between
    /// calls.
    /// </summary>
    public static void LogToXls(
      string logFile,
      string dataFile,
      string packageRoot,
      string outputFormat,
      bool buildFilter,
      bool collapse,
      string[] exclude,
      string WordListFile,
      string libraryMapFile)
    {
      Decoder decoder = new Decoder();
      decoder.Execute(
        logFile,
        dataFile,
        packageRoot,
        outputFormat,
        buildFilter,
        collapse,
        exclude,
        WordListFile,
        libraryMapFile);
    }

    /// <summary>
    /// Splits an "=" descriptor into an optional argument index and a display value. "\"abc" gets a
    /// closing quote, "x[1f" becomes "[31]", "2:\"x" gives index 2 and "\"x\"", and "abc" gives
    /// index -1 and "abc". An empty value, as in "" or "3:", becomes "null".
    /// </summary>
    private static void DecodeArgument(
      out int argumentIndex,
      out string valueBuffer,
      string descriptor)
    {
      argumentIndex = -1;
      valueBuffer = null;

      if (descriptor != "")
      {
        // Quote and hex forms are checked before the colon split, so a colon inside a quoted value
        // is not taken as an index delimiter.
        if (descriptor.StartsWith("\""))
          valueBuffer = descriptor + "\"";
        else if (descriptor.StartsWith("x["))
          valueBuffer = HexArray(descriptor.Substring(2));
        else
        {
          int delimiterPosition = descriptor.IndexOf(":");
          if (delimiterPosition < 0)
            valueBuffer = descriptor;
          else
          {
            argumentIndex = int.Parse(descriptor.Substring(0, delimiterPosition));
            descriptor = descriptor.Remove(0, delimiterPosition + 1);
            if (descriptor != "")
            {
              if (descriptor.StartsWith("\""))
                valueBuffer = descriptor + "\"";
              else if (descriptor.StartsWith("x["))
                valueBuffer = HexArray(descriptor.Substring(2));
              else
                valueBuffer = descriptor;
            }
          }
        }
      }

      if (valueBuffer == null)
        valueBuffer = "null";
    } // DecodeArgument

    /// <summary>
    /// Only the time of day is formatted, so values wrap every 24 hours: 90,061,001 ms gives
    /// "01:01:01,001".
    /// </summary>
    private static string MilisecondsToString(long ms)
    {
      DateTime t = new DateTime(2000, 1, 1, 0, 0, 0);
      t = t.AddMilliseconds(ms);
      return t.ToString("HH:mm:ss,fff");
    } // MilisecondsToString

    /// <summary>
    /// Scales milliseconds by a fixed factor for the spreadsheet's double Stamp column; 1000 ms
    /// gives about 1.157E-05.
    /// </summary>
    private static double MilisecondsToExcelTime(long ms)
    {
      return ms * 1.1574074074074074E-08;
    } // MilisecondsToExcelTime

    private static string GetItem(string[] items, int index)
    { return GetItem(items, index, null); }

    /// <summary>
    /// Returns the default for a null array, an out-of-range index or a null element.
    /// </summary>
    private static string GetItem(string[] items, int index, string defaultValue)
    {
      if (index < 0 || items == null || index >= items.Length)
        return defaultValue;
      if (items[index] == null)
        return defaultValue;
      return items[index];
    } // GetItem

    /// <summary>
    /// Disposes settings in its finally, so each call needs its own settings object; Execute
    /// fetches a new one for each loader.
    /// </summary>
    private void LoadLogsInfo(System.Configuration.IniFile settings)
    {
      try
      {
        List<string> result = new List<string>();
        foreach (string s in settings.ReadStrings("FreeStyleParser/singleThreadedLogs"))
        {
          string fn = s;
          int i;
          do
          {
            // Strips everything up to the last slash or backslash, so "logs/a\\b.log" leaves
            // "b.log".
            i = fn.IndexOfAny(new char[] { '\\', '/' });
            if (i >= 0)
              fn = fn.Substring(i + 1);
          } while (i >= 0);
          fn = fn.Trim();
          if (!string.IsNullOrEmpty(fn))
            result.Add(fn);
        }

        _singleThreadedLogs = new StringFilter(false);
        foreach (string s in result)
          _singleThreadedLogs.Include(s);
      }
      finally
      { settings.Dispose(); }
    } // LoadLogsInfo

    /// <summary>
    /// Each key in the rules section holds a list: a rule type, two strings and an optional number
    /// that defaults to "0". "Replace" (any case) adds a replacement. Any other type must name a
    /// BracketPosition member, ignoring case, or Enum.Parse throws.
    /// </summary>
    private static void LoadParserRules(JavaUtils.Trace.Native.Injects freeStyleParser, System.Configuration.IniFile settings)
    {
      try
      {
        foreach (string name in settings.ReadSection("FreeStyleParser.Rules").AllKeys)
        {
          string[] item = settings.ReadStrings("FreeStyleParser.Rules/" + name);
          string type = GetItem(item, 0);
          if (string.Compare(type, "Replace", true) == 0)
            freeStyleParser.AddReplace(GetItem(item, 1), GetItem(item, 2));
          else
            freeStyleParser.Add(
              (JavaUtils.Trace.Native.BracketPosition)Enum.Parse(
                typeof(JavaUtils.Trace.Native.BracketPosition),
                type, true),
              GetItem(item, 1),
              GetItem(item, 2),
              Convert.ToInt32(GetItem(item, 3, "0")));
        }
      }
      finally
      { settings.Dispose(); }
    } // LoadParserRules

    /// <summary>
    /// Exclusion entries that end in "&gt;" without "&lt;", or end in "&gt;&gt;", apply only when
    /// internalsOnly is true, with one trailing "&gt;" removed. All others apply only when it is
    /// false. A descriptor is blocked when it contains a matching entry: "com.b&gt;" blocks
    /// internal "com.b.X", and "List&lt;String&gt;&gt;" matches "List&lt;String&gt;".
    /// </summary>
    private static bool BlockDescriptor(string descriptor, string[] exclude, bool internalsOnly)
    {
      if (exclude == null || exclude.Length == 0)
        return false;
      for (int i = 0; i < exclude.Length; i++)
      {
        string ex = exclude[i];

        if ((ex.EndsWith(">") && !ex.Contains("<")) || ex.EndsWith(">>"))
        {
          if (!internalsOnly)
            continue;

          ex = ex.Substring(0, ex.Length - 1);
        }
        else
        {
          if (internalsOnly)
            continue;
        }

        if (descriptor.IndexOf(ex) >= 0)
          return true;
      }

      return false;
    } // BlockDescriptor

    /// <summary>
    /// Divides byte positions by 16384 to keep progress values within int; a 32768-byte position
    /// gives 2.
    /// </summary>
    private static int StreamPositionAsProgressValue(long value)
    { return Convert.ToInt32(value / 16384L); }

    /// <summary>
    /// Writes count consecutive link sets, starting at startIndex, into one graph file.
    /// </summary>
    private static void SaveGraph(FlowLinks[] links, int startIndex, int count, XRefLink.LinkKinds linkKind, string fileName, GraphDrillDown drillDown)
    {
      Graph g = new Graph();
      while (count > 0)
      {
        links[startIndex].SaveTo(g, links[startIndex].ID, linkKind, drillDown);
        startIndex++;
        count--;
      }
      g.SaveTo(fileName);
    }

    /// <summary>
    /// Overwrites any existing file. Simplified ("compare") output drops the ID and time columns,
    /// and absolute time makes the stamper count from midnight.
    /// </summary>
    private void LogOpen(string fileName, int numberOfIdDigits, bool simplified, bool useRelativeTime)
    {
      _logWriter = new StreamWriter(fileName, false);
      _logStamper = new JavaUtils.Trace.Log.TimeStamper();
      _logStamper.UseMidnightAsBase = !useRelativeTime;
      _idDigits = numberOfIdDigits;
      _logStamps = !simplified;
    } // LogOpen

    private void LogClose()
    {
      if (_logWriter != null)
      {
        _logWriter.Close();
        _logWriter = null;
      }
    } // LogClose

    private void Log(int ID, string line)
    {
      if (_logWriter != null)
        _logWriter.WriteLine("; " + line);
    } // Log

    /// <summary>
    /// Left-pads without truncating: N2S(7, 3, " ") gives "  7", and a value wider than width is
    /// kept whole.
    /// </summary>
    private static string N2S(int value, int width, string padder)
    {
      string result = value.ToString();
      while (result.Length < width)
        result = padder + result;
      return result;
    } // N2S

    /// <summary>
    /// Thread index 0 gives "T01"; 99 gives "T100".
    /// </summary>
    private static string ThreadID(ThreadFlow thread)
    { return "T" + N2S(thread.Index + 1, 2, "0"); }

    /// <summary>
    /// Writes one indented call line and keeps the thread's nesting Level in step. The level is
    /// lowered before an exit line and raised after an entry line, so both sides of a call print at
    /// the same depth. With level 0: "&gt; f" prints 0, "= x" prints 1, "&lt; f" prints 0.
    /// </summary>
    private void Log(int ID, ThreadFlow thread, string timeStamp, string direction, string descriptor, string arguments)
    {
      if (_logWriter != null)
      {
        if (_logStamps)
        {
          _logWriter.Write(N2S(ID, _idDigits, " ") + "0 ");
          _logWriter.Write(MilisecondsToString(_logStamper.Add(timeStamp)) + " ");
        }
        _logWriter.Write(ThreadID(thread) + " ");
        if (direction == "<")
          thread.Level--;
        _logWriter.Write(N2S(thread.Level, 3, " ") + " ");
        for (int i = 0; i < thread.Level; i++)
          _logWriter.Write(". ");
        _logWriter.Write(direction + " ");
        _logWriter.Write(descriptor);
        if (!string.IsNullOrEmpty(arguments))
          _logWriter.Write(" " + arguments);
        _logWriter.WriteLine();
        if (direction == ">")
          thread.Level++;
      }
    } // Log

    private void Log(int ID, ThreadFlow thread, string timeStamp, string direction, string descriptor)
    { Log(ID, thread, timeStamp, direction, descriptor, null); }

    /// <summary>
    /// LoadLogsInfo must have run first, because the installer branch reads _singleThreadedLogs.
    /// </summary>
    private LogNormalizer CreateNormalizer(string logFile, List<string> preview)
    {
      if (JavaInstallerNormalizer.Accepts(preview))
        return new JavaInstallerNormalizer(
          false,
          _singleThreadedLogs.Accepts(Path.GetFileName(logFile)));

      return new LogNormalizer(true);
    }

    /// <summary>
    /// Runs the whole conversion. It loads words and parser rules, does a counting pass and then a
    /// parsing pass over the log. It then either returns (plain log), builds graphs and a
    /// cross-reference sheet (buildFilter), or writes rows to CSV and converts them to the target
    /// format. Its outer finally releases the word list, the reader and the plain-log writer on
    /// every path.
    /// </summary>
    private void Execute(
      string logFileName,
      string dataFileName,
      string packageRoot,
      string outputFormat,
      bool buildFilter,
      bool collapse,
      string[] exclude,
      string WordListFile,
      string libraryMapFile)
    {
      JavaUtils.Progress.Open();

      // A word list beside the log file wins over the configured one.
      string localWordListFile = Path.Combine(Path.GetDirectoryName(logFileName), WordListFile);
      if (File.Exists(localWordListFile))
        words = new WordList(localWordListFile);
      else
        words = new WordList(Java.Configuration.GetFullPath(WordListFile));
      StreamReader logFile = System.Text.FileStream.CreateReader(logFileName);
      try
      {
        Log normalLog = new Log();
        ThreadFlows log = new ThreadFlows(normalLog, collapse, buildFilter);
        JavaUtils.Trace.Native.Libraries libraries;
        if (string.IsNullOrEmpty(libraryMapFile))
          libraries = new JavaUtils.Trace.Native.Libraries();
        else
          libraries = JavaUtils.Trace.Native.SymbolLoader.LoadProcessExplorerMap(libraryMapFile);
        JavaUtils.Trace.Native.Injects freeStyleParser = new JavaUtils.Trace.Native.Injects();
        LoadParserRules(freeStyleParser, Configuration.GetSettings());
        LoadLogsInfo(Configuration.GetSettings());

        // scan log
        string line;
        int lineCount;

        List<string> preview = new List<string>();

        lineCount = 0;
        JavaUtils.Progress.Write("Scan log");
        JavaUtils.Progress.SetRange(StreamPositionAsProgressValue(logFile.BaseStream.Length));
        // First pass: counts lines and keeps up to 10 preview lines; progress is stepped every
        // 65536 lines.
        while ((line = logFile.ReadLine()) != null)
        {
          if (preview.Count < FilePreviewBufferLength / 50)
            preview.Add(line);

          if ((lineCount & 65535) == 0)
            JavaUtils.Progress.Step(StreamPositionAsProgressValue(logFile.BaseStream.Position));
          lineCount++;
        }
        // The reader is recreated so the parsing pass starts at the beginning of the file.
        logFile.Dispose();
        logFile = System.Text.FileStream.CreateReader(logFileName);

        normalLog.Capacity = lineCount;

        JavaUtils.Progress.StepAll();
        LogNormalizer converter = CreateNormalizer(logFileName, preview);

        normalLog.UseRelativeTime = converter.UseRelativeTime;

        JavaUtils.Progress.Write("Build table");
        JavaUtils.Progress.SetRange(lineCount);
        // Plain-log formats write directly while parsing and never build the table.
        bool simplifiedLog = (outputFormat == OutputFormats.Log) || (outputFormat == OutputFormats.PlainLog);
        int numberOfIdDigits;
        if (simplifiedLog)
        {
          // Digit count of the line count, used to pad IDs: 9 lines give 1 digit, 10 to 99 give 2,
          // and 1234 gives 4.
          int n = 10;
          numberOfIdDigits = 1;
          while (lineCount >= n)
          {
            numberOfIdDigits++;
            n *= 10;
          }
          LogOpen(dataFileName, numberOfIdDigits, outputFormat == OutputFormats.PlainLog, converter.UseRelativeTime);
        }
        int lineNo = 0;
        // The threads whose last call was excluded.
        HashSet<ThreadFlow> subroutineCalled = new HashSet<ThreadFlow>();
        while ((line = logFile.ReadLine()) != null)
        {
          // Normalization runs before trimming and before the empty check, so the normalizer sees
          // the raw line.
          line = converter.Translate(line);

          if ((lineNo & 255) == 0)
            JavaUtils.Progress.Step(lineNo);
          lineNo++;
          line = line.Trim();
          if (line == "")
            Log(lineNo, line);
          else
            try
            {
              // The do/while(false) block runs once; each break ends the handling of this line.
              int markPos;
              do
              {
                markPos = -1;
                markPos = GetNearestPosition(markPos, line, ">");
                markPos = GetNearestPosition(markPos, line, "<");
                markPos = GetNearestPosition(markPos, line, "=");
                // The earliest of ">", "<", "=" or "!" splits the line into prefix and descriptor.
                // A line with none of them is logged as a plain comment.
                markPos = GetNearestPosition(markPos, line, DontParseSymbol);
                if (markPos < 0)
                {
                  Log(lineNo, line);
                  break;
                }
                string marker = line.Substring(markPos, 1);
                string threadName = line.Substring(0, markPos).Trim();
                // Text before the first colon of the prefix is the timestamp. Without a colon, the
                // whole prefix is the thread name and the timestamp is null.
                int colon = threadName.IndexOf(":");
                string timeStamp;
                if (colon < 0)
                  timeStamp = null;
                else
                {
                  timeStamp = threadName.Substring(0, colon);
                  threadName = threadName.Substring(colon + 1);
                }

                /* compatibility */
                switch(threadName)
                {
                  case "Finalizer thread" :
                    threadName = "Thread-Finalizer";
                    break;
                  case "main" :
                    threadName = "Thread-Main";
                    break;
                  case "EDT" :
                    threadName = "Thread-EDT";
                    break;
                }

                // Lines whose (mapped) thread name lacks the "Thread-" prefix are logged without
                // being parsed.
                if (!threadName.StartsWith("Thread-"))
                {
                  Log(lineNo, line);
                  break;
                }

                ThreadFlow thread = log[threadName];
                // "#hex" descriptors are replaced from the word list here. A "{tag}..." descriptor
                // is left unchanged and decoded later in the call branch.
                string descriptor = DecodeWord(line.Substring(markPos + 1).Trim());

                bool isSubroutine = (marker == ">") || (marker == "<");
                // An excluded call is skipped entirely. Clearing the return value and marking the
                // thread in subroutineCalled stops its "=" lines that follow from attaching
                // arguments to its previous call.
                if (isSubroutine && BlockDescriptor(descriptor, exclude, false))
                {
                  thread.SetReturnValue(null);
                  subroutineCalled.Add(thread);

                  Log(lineNo, "skipped - " + line);
                  break;
                }
                switch (marker)
                {
                  case "=":
                    {
                      Log(lineNo, thread, timeStamp, marker, descriptor);
                      int argumentIndex;
                      string valueBuffer;
                      DecodeArgument(out argumentIndex, out valueBuffer, descriptor);
                      // An indexless value becomes the thread's return value even after an
                      // excluded call; indexed arguments are dropped while the thread is in
                      // subroutineCalled.
                      if (argumentIndex < 0)
                        thread.SetReturnValue(valueBuffer);
                      else
                        if (!subroutineCalled.Contains(thread))
                          thread.SetArgumentValue(argumentIndex, valueBuffer);
                    }
                    break;

                  case DontParseSymbol:
                    {
                      // Parser rules rewrite the text first, and text that becomes empty is
                      // dropped.
                      descriptor = freeStyleParser.Normalize(descriptor);
                      if (string.IsNullOrEmpty(descriptor))
                        break;
                      bool doParse = true;
                      if (descriptor.StartsWith(DontParseSymbol))
                      {
                        descriptor = descriptor.Substring(DontParseSymbol.Length).Trim();
                        doParse = false;
                      }

                      string methodName, methodArguments, callOperator;
                      // When the rules recognise a method call, it is stored as a call with its
                      // own operator; otherwise the text is stored as a message with the "!"
                      // marker.
                      if (doParse && freeStyleParser.Parse(descriptor, out methodName, out methodArguments, out callOperator, thread.ValidExitMethod))
                      {
                        // "(@x)" arguments hold a native address. The inner text (without "(@" and
                        // ")") is resolved through the library map and replaced with ("symbol")
                        // when a name is found.
                        if (methodArguments.StartsWith("(@"))
                        {
                          string symbol = libraries.Map(JavaUtils.Trace.Native.SymbolLoader.Parse(methodArguments.Substring(2, methodArguments.Length - 3)));
                          if (!string.IsNullOrEmpty(symbol))
                            methodArguments = string.Format("(\"{0}\")", symbol);
                        }
                        Log(lineNo, thread, timeStamp, callOperator, methodName, methodArguments);
                        // Plain-log runs only register the method on the thread; table runs add a
                        // full entry.
                        if (simplifiedLog)
                          thread.RegisterMethod(callOperator, methodName);
                        else
                          thread.Add(lineNo, timeStamp, callOperator, methodName, methodArguments, false);
                        break;
                      }

                      Log(lineNo, thread, timeStamp, marker, descriptor);
                      if (simplifiedLog)
                        break;

                      thread.Add(lineNo, timeStamp, marker, descriptor, null, false);
                    }
                    break;

                  case ">":
                  case "<":
                    {
                      // A real call or return ends any exclusion state left by an earlier skipped
                      // call on this thread.
                      subroutineCalled.Remove(thread);
                      if (descriptor.StartsWith("{"))
                      {
                        int controlTagEnd = descriptor.IndexOf("}");
                        // "{12}#1F" gives control tag "12", resolved through ObjectName, and
                        // descriptor "#1F", decoded now because it was hidden behind the brace
                        // earlier.
                        string controlTag = log.ObjectName(descriptor.Substring(1, controlTagEnd - 1));
                      
                        descriptor = DecodeWord(descriptor.Remove(0, controlTagEnd + 1));

                        Log(lineNo, thread, timeStamp, marker, descriptor, controlTag);
                        if (simplifiedLog)
                          break;

                        thread.Add(lineNo, timeStamp, marker, descriptor, controlTag, true);
                        break;
                      }

                      Log(lineNo, thread, timeStamp, marker, descriptor);
                      if (simplifiedLog)
                        break;

                      thread.Add(lineNo, timeStamp, marker, descriptor, "", true);
                    }
                    break;

                  default:
                    throw new NotImplementedException();
                }
              }
              while (false);
            }
            catch (Exception e)
            { throw new Exception(string.Format("At line {0}: {1}", lineNo, e.Message)); }
        } // while
        JavaUtils.Progress.StepAll();
        // The return still runs the outer finally, which closes the plain-log writer and flushes
        // the file.
        if (simplifiedLog)
        {
          return;
        }
        JavaUtils.Progress.Write("Calculate summaries");
        // The thread flows are closed before either output branch reads normalLog.
        log.Close();

        // format the table
        JavaUtils.Progress.Write("Format data table");

        DataTable xlsTable = new DataTable();
        bool tempCsvExport = false;
        string tempCsvFile = null;
        bool destinationReady = false;

        if (buildFilter)
        {
          /* build column maps */
          FlowLinks[] linksSet = new FlowLinks[log.Count + 1];
          // The extra last slot aggregates all threads; every per-thread FlowLinks is given it.
          FlowLinks anyFlow = new FlowLinks("Any");
          linksSet[linksSet.Length - 1] = anyFlow;

          for (int i = 0; i < log.Count; i++)
            linksSet[i] = new FlowLinks(log[i].ID, anyFlow);

          JavaUtils.Progress.SetRange(normalLog.Count);
          for (int i = 0; i < normalLog.Count; i++)
          {
            if ((i & 255) == 0)
              JavaUtils.Progress.Step(i);

            LogEntry entry = normalLog[i];
            int threadIndex = log.IndexOf(entry.Column);
            FlowLinks flow = linksSet[threadIndex];
            // Enter pushes and Exit pops the thread's call stack; a message naming a method is
            // pushed and popped at once so it is recorded as a call.
            switch (entry.Flag)
            {
              case LogEntry.Kind.Enter:
                flow.Push(ref entry);
                break;

              case LogEntry.Kind.Exit:
                flow.Pop();
                break;

              case LogEntry.Kind.Message:
                if (entry.ContainsMethodName != LogEntry.MethodName.None)
                {
                  flow.Push(ref entry);
                  flow.Pop();
                }
                break;
            }
          }
          JavaUtils.Progress.StepAll();

          JavaUtils.Progress.Write("Save report");

          /* format from-to link files */
          int nodeOffset = 0;
          int linkOffset = 0;
          int progressCount = 0;
          // Node and link offsets run through all sets in order, so each set's numbering continues
          // from the value returned by the previous set.
          for (int i = 0; i < linksSet.Length; i++)
          {
            nodeOffset = linksSet[i].OffsetNodeIndexes(nodeOffset);
            linkOffset = linksSet[i].OffsetLinkIndexes(linkOffset);
            linksSet[i].SetThread();
            progressCount += linksSet[i].ProgressCount;
          }
          
          /* write graphs */   
          JavaUtils.Progress.SetRange(progressCount);
          string targetFileName = dataFileName;
          // Graph names come from the data file name without its extension: "out.xls" gives
          // "out-classes.graphml" and similar.
          dataFileName = Path.ChangeExtension(dataFileName, null);

          GraphDrillDown drillDown = new GraphDrillDown(dataFileName + "-details", ".graphml");
          drillDown.Enabled = true;

          // Each pair writes all thread sets (count Length - 1) to a "-threaded" file and the
          // aggregate set alone to the plain file.
          SaveGraph(linksSet, 0, linksSet.Length - 1, XRefLink.LinkKinds.ClassToClassCall, dataFileName + "-classes-threaded.graphml", drillDown);
          SaveGraph(linksSet, linksSet.Length - 1, 1, XRefLink.LinkKinds.ClassToClassCall, dataFileName + "-classes.graphml", drillDown);
          SaveGraph(linksSet, 0, linksSet.Length - 1, XRefLink.LinkKinds.MethodToMethodCall, dataFileName + "-methods-threaded.graphml", drillDown);
          SaveGraph(linksSet, linksSet.Length - 1, 1, XRefLink.LinkKinds.MethodToMethodCall, dataFileName + "-methods.graphml", drillDown);
          SaveGraph(linksSet, 0, linksSet.Length - 1, XRefLink.LinkKinds.PackageToPackageCall, dataFileName + "-packages-threaded.graphml", drillDown);
          SaveGraph(linksSet, linksSet.Length - 1, 1, XRefLink.LinkKinds.PackageToPackageCall, dataFileName + "-packages.graphml", drillDown);

          SaveGraph(linksSet, 0, linksSet.Length - 1, XRefLink.LinkKinds.Contains, dataFileName + "-hierarchy-threaded.graphml", drillDown);
          SaveGraph(linksSet, linksSet.Length - 1, 1, XRefLink.LinkKinds.Contains, dataFileName + "-hierarchy.graphml", drillDown);

          /* write spreedsheet */
          DataTable xlsComponents = new DataTable();
          xlsComponents.TableName = "Components";

          DataTable xlsLinks = new DataTable();
          xlsLinks.TableName = "Links";

          for (int i = 0; i < linksSet.Length; i++)
          {
            linksSet[i].SaveComponents(xlsComponents);
            linksSet[i].SaveLinks(xlsLinks);
          }

          Configuration.CopyTemplate("JavaUtilsXRef.xls", targetFileName);
          Xls.SaveTable(xlsComponents, targetFileName);
          xlsComponents.Dispose();

          Xls.SaveTable(xlsLinks, targetFileName);
          xlsLinks.Dispose();

          // The sheet is complete, so the later save step is skipped.
          destinationReady = true;
        }
        else
        {
          bool toSpreedsheet = outputFormat == OutputFormats.Excel;

          /* columns */
          DataColumn noColumn = new DataColumn("No", typeof(int));
          xlsTable.Columns.Add(noColumn);
          xlsTable.PrimaryKey = new DataColumn[] { noColumn };
          DataColumn stampColumn;
          // Spreadsheets get a numeric Stamp, and text formats get "HH:mm:ss,fff".
          if (!toSpreedsheet)
          {
            stampColumn = new DataColumn("Stamp", typeof(string));
          }
          else
          {
            stampColumn = new DataColumn("Stamp", typeof(double));
          }
          xlsTable.Columns.Add(stampColumn);

          DataColumn tagColumn = new DataColumn("Tag", typeof(string));
          xlsTable.Columns.Add(tagColumn);

          DataColumn methodColumn = new DataColumn("Method", typeof(string));
          xlsTable.Columns.Add(methodColumn);

          DataColumn threadNameColumn = new DataColumn("Thread", typeof(string));
          xlsTable.Columns.Add(threadNameColumn);

          // Both dictionaries are keyed by the thread column name (ID without "-"), the same key
          // used for the rows below.
          Dictionary<string, int> threadIndents = new Dictionary<string, int>();
          Dictionary<string, EntryBlock> entryBlocks = new Dictionary<string, EntryBlock>();
          for (int i = 0; i < log.Count; i++)
          {
            DataColumn threadColumn = new DataColumn();
            threadColumn.ColumnName = ColumnName(log[i].ID);
            threadIndents.Add(threadColumn.ColumnName, 0);
            entryBlocks.Add(threadColumn.ColumnName, new EntryBlock(log[i]));
            threadColumn.DataType = typeof(string);
            xlsTable.Columns.Add(threadColumn);
          }

          // Any format other than CSV is first streamed to a temporary CSV file and converted
          // afterwards; CSV is written straight to the destination.
          tempCsvExport = outputFormat != OutputFormats.CommaSeparatedValues;
          if (tempCsvExport)
            tempCsvFile = Path.GetTempFileName();
          else
            tempCsvFile = dataFileName;

          lineCount = 0;

          System.Data.IDataWriter csv = Csv.CreateWriter(tempCsvFile, xlsTable.Columns);

          try
          {
            JavaUtils.Progress.SetRange(normalLog.Count);
            DataRow xlsRow = xlsTable.NewRow();
            // Snapshot of a blank row, reassigned before each row so no values carry over from the
            // previous one.
            object[] emptyRow = xlsRow.ItemArray;
            for (int i = 0; i < normalLog.Count; i++)
            {
              if ((i & 4095) == 0)
                JavaUtils.Progress.Step(i);

              LogEntry entry = normalLog[i];

              string threadColumn = ColumnName(entry.Column);
              EntryBlock entryBlock = entryBlocks[threadColumn];
              // While an excluded internal call is open, the thread's entries are skipped until
              // the Exit with the same level and value. That Exit clears the block and is written,
              // so only the call's inner entries are hidden.
              if (entryBlock.Active)
              {
                if (entry.Level == entryBlock.Level
                  && entry.Value == entryBlock.Value
                  && entry.Flag == LogEntry.Kind.Exit
                  )
                  entryBlock.Active = false;
                else
                  continue;
              }

              // The excluded Enter itself is still written below; it only starts the hiding.
              if (entry.Flag == LogEntry.Kind.Enter && BlockDescriptor(entry.Value, exclude, true))
              {
                entryBlock.Level = entry.Level;
                entryBlock.Value = entry.Value;
              }

              // Before a thread's first real row, a synthetic row numbered one lower records the
              // thread name as a SetThreadName call.
              if (!entryBlock.Initialized)
              {
                entryBlock.Initialized = true;
                // fill a new row
                xlsRow.ItemArray = emptyRow;
                xlsRow[noColumn] = entry.ID - 1;
                if (!toSpreedsheet)
                  xlsRow[stampColumn] = MilisecondsToString(entry.Stamp);
                else
                  xlsRow[stampColumn] = MilisecondsToExcelTime(entry.Stamp);
                xlsRow[threadNameColumn] = threadColumn;
                // "Thread-xmain_1" gives tag ("main_1"); other names are kept whole.
                string s = entryBlock.Flow.Name;
                if (s.StartsWith("Thread-x"))
                  s = s.Remove(0, "Thread-x".Length);
                xlsRow[tagColumn] = "(\"" + s + "\")";
                s = "SetThreadName(char[])";
                xlsRow[methodColumn] = s;
                xlsRow[threadColumn] = "  - " + s;
                // Other thread columns show their current depth as vertical bars, so each column
                // reads as a continuous tree.
                foreach (KeyValuePair<string, int> indent in threadIndents)
                  if (indent.Key != threadColumn)
                  {
                    string t = "";
                    for (int j = 0; j < indent.Value; j++)
                      t = "│" + t;
                    xlsRow[indent.Key] = "  " + t;
                  }
                lineCount++;
                // store the row
                csv.Write(xlsRow);

                // update column length
                for (int c = xlsTable.Columns.Count - 1; c >= 0; c--)
                {
                  DataColumn col = xlsTable.Columns[c];
                  if ((col.DataType == typeof(string)) && (!xlsRow.IsNull(c)))
                    col.MaxLength = Math.Max(col.MaxLength, xlsRow[c].ToString().Length);
                }
              }

              // fill a new row
              xlsRow.ItemArray = emptyRow;
              // For an Exit without its own arguments, the Tag shows the arguments of the paired
              // Enter found by FindPairFor, when one exists.
              xlsRow[noColumn] = entry.ID;
              if (!toSpreedsheet)
                xlsRow[stampColumn] = MilisecondsToString(entry.Stamp);
              else
                xlsRow[stampColumn] = MilisecondsToExcelTime(entry.Stamp);

              if (string.IsNullOrEmpty(entry.Arguments) && (entry.Flag == LogEntry.Kind.Exit))
              {
                int matchingIndex = normalLog.FindPairFor(i);
                if (matchingIndex >= 0)
                  xlsRow[tagColumn] = normalLog[matchingIndex].Arguments;
              }
              else
                xlsRow[tagColumn] = entry.Arguments;
              xlsRow[threadNameColumn] = threadColumn;
              // Text up to the first space is dropped; with no space, IndexOf gives -1 and the whole
              // value is kept.
              int space = entry.Value.IndexOf(" ");
              string value = entry.Value.Substring(space + 1);

              string threadText;

              // Enter sets the column's indent one deeper for later rows and Exit restores it. A
              // level-2 Enter of "f" shows "  ││┌ f".
              switch (entry.Flag)
              {
                case LogEntry.Kind.Enter:
                  threadText = "┌ " + value;
                  value = ">" + value;
                  xlsRow[methodColumn] = value;
                  threadIndents[threadColumn] = entry.Level + 1;
                  break;

                case LogEntry.Kind.Exit:
                  threadText = "└ " + value;
                  value = "<" + value;
                  xlsRow[methodColumn] = value;
                  threadIndents[threadColumn] = entry.Level;
                  break;

                case LogEntry.Kind.Message:
                  string messageValue = entry.Value;
                  if (entry.ContainsMethodName != LogEntry.MethodName.None)
                    messageValue = value;
                  // Messages with a negative level are drawn with "- " instead of a tree branch.
                  if (entry.Level >= 0)
                  {
                    threadText = "├ " + messageValue;
                    xlsRow[methodColumn] = messageValue;
                  }
                  else
                  {
                    threadText = "- " + messageValue;
                    xlsRow[methodColumn] = messageValue;
                  }
                  break;

                default:
                  throw new NotImplementedException();
              }
              for (int j = 0; j < entry.Level; j++)
                threadText = "│" + threadText;
              xlsRow[threadColumn] = "  " + threadText;

              foreach (KeyValuePair<string, int> indent in threadIndents)
                if (indent.Key != threadColumn)
                {
                  string t = "";
                  for (int j = 0; j < indent.Value; j++)
                    t = "│" + t;
                  xlsRow[indent.Key] = "  " + t;
                }
              // lineCount now counts written rows, and it sets the progress range when the
              // temporary CSV is read back.
              lineCount++;

              // store the row
              csv.Write(xlsRow);

              // update column length
              for (int c = xlsTable.Columns.Count - 1; c >= 0; c--)
              {
                // The longest text seen per string column is recorded in MaxLength, scanned after
                // every row.
                DataColumn col = xlsTable.Columns[c];
                if ((col.DataType == typeof(string)) && (!xlsRow.IsNull(c)))
                  col.MaxLength = Math.Max(col.MaxLength, xlsRow[c].ToString().Length);
              }
            } // foreach row
            JavaUtils.Progress.StepAll();
          }
          finally
          {
            // Runs even when writing fails; the large in-memory logs are released here.
            csv.Dispose();
            normalLog.Clear(); normalLog = null;
            log.Clear(); log = null;
          }
          if (!tempCsvExport)
            destinationReady = true;
        } // if

        try
        {
          JavaUtils.Progress.StepAll();

          // Reached only when the rows sit in a temporary CSV that still needs conversion.
          if (!destinationReady)
          {
            JavaUtils.Progress.Write("Save changes");
            SingleProgress progressHolder = JavaUtils.Progress.CreateObserver();
            progressHolder.Treshold = 105;

            System.Data.IDataReader source = null;
            // The temporary CSV is read back as the row source, with the table columns as its
            // schema.
            if (tempCsvExport)
            {
              source = Csv.CreateReader(tempCsvFile, xlsTable.Columns);
              progressHolder.Open(0, (ulong)lineCount);
            }

            try
            {
              switch (outputFormat)
              {
                // Copies the temporary file when a reader was opened; otherwise it saves the
                // in-memory table.
                case OutputFormats.CommaSeparatedValues:
                  if (source != null)
                    File.Copy(tempCsvFile, dataFileName);
                  else
                    Csv.SaveTable(xlsTable, dataFileName);
                  break;

                // Any existing workbook is removed, and the template is copied when no
                // cross-reference sheet was built.
                case OutputFormats.Excel:
                  {
                    // save in excel format and copy template when needed
                    File.Delete(dataFileName);
                    if (!buildFilter)
                      Configuration.CopyTemplate("JavaUtils.xls", dataFileName);

                    Xls.SaveTable(xlsTable, source, dataFileName, progressHolder);
                  }
                  break;
                // An existing database is reused; the template is copied only when the file does
                // not exist yet.
                case OutputFormats.Access:
                  {
                    // save in access format and copy template when needed
                    dataFileName = Path.GetFullPath(dataFileName);
                    if (!File.Exists(dataFileName))
                      Configuration.CopyTemplate("JavaUtils.mdb", dataFileName);

                    using (System.Data.Common.DbBridge db = new System.Data.Common.DbBridge(dataFileName))
                      db.CreateTable("Sheet1", xlsTable, source, progressHolder);
                  }
                  break;
                // Unknown format names throw here, after the rows were written; the finally below
                // still deletes the temporary file.
                default:
                  throw new NotImplementedException();
              }
            }
            finally
            {
              if (source != null)
                source.Dispose();
            }
          } // if
        }
        finally
        {
          if (tempCsvExport)
            File.Delete(tempCsvFile);
        }
      }
      finally
      {
        // The outer cleanup runs on every exit path, including the early return for plain logs and
        // exceptions from parsing.
        words.Dispose(); words = null;
        logFile.Dispose();
        LogClose();
      }

      JavaUtils.Progress.Close();
    } // Execute
  }
}

/*
 * Parses native instrumentation text into a method, its arguments and an enter or exit tag, and
 * turns raw addresses into "module!symbol" names. Injects tries its configured BracketMatch rules
 * in order, and Replacers rewrites text with ordered substitutions. SymbolLoader reads a Process
 * Explorer export into a Libraries list kept sorted by image base. Each Library loads its symbols
 * lazily through its collection; the AutoLoadLibraries subclass gets them by running dumppe.exe
 * and parsing its output.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace JavaUtils.Trace.Native
{
    public class Replacers : List<Replacer>
    {
        public void Add(string oldText, string newText)
        {
            Replacer item = new Replacer();
            item.OldText = oldText;
            item.NewText = newText;
            base.Add(item);
        }

        /// <summary>
        /// Replacements run in insertion order on the output of earlier ones: ("a","b") then
        /// ("b","c") turn "a" into "c".
        /// </summary>
        public string Normalize(string text)
        {
            string result = text;

            foreach (Replacer item in this)
            {
                result = result.Replace(item.OldText, item.NewText);
            }
            return result;
        }
    }

    public class Injects
    {
        private BracketMatches _matches;
        private Replacers _replacers;

        public delegate bool FindMethod(string method);

        public Injects()
        {
            _matches = new BracketMatches();
            _replacers = new Replacers();
        }

        public string Normalize(string text)
        {
            return _replacers.Normalize(text);
        }

        public void AddReplace(string oldText, string newText)
        {
            _replacers.Add(oldText, newText);
        }

        public void Add(BracketPosition position, string enterCode, string exitCode, int codeCutLimit)
        {
            _matches.Add(position, enterCode, exitCode, codeCutLimit);
        }

        private static bool IsNativeIdChar(char c)
        {
            // Letters are lower-cased only for the test, so the method name keeps its original
            // case.
            return "0123456789abcdefghijklmnopqrstuvwxyz:~_".IndexOf(char.ToLower(c)) >= 0;
        }

        public bool Parse(string descriptor, out string method, out string arguments, out string tag, FindMethod validExitMethod)
        {
            for (int i = 0; i < _matches.Count; i++)
            {
                BracketMatch entry = _matches[i];

                string text;
                tag = null;
                // The exit code is tried before the enter code, and text receives what follows the
                // matched code.
                if (entry.Match(descriptor, entry.ExitCode, out text))
                {
                    tag = Tags.Exit;
                }
                else if (entry.Match(descriptor, entry.EnterCode, out text))
                {
                    tag = Tags.Enter;
                }
                if (tag != null)
                {
                    // A rule that matches but does not have both brackets valid ends the search
                    // with false; later rules are not tried.
                    if (!entry.BothBracketsValid)
                    {
                        method = null;
                        arguments = null;
                        tag = null;
                        return false;
                    }
                    method = "";
                    // The method name is the leading run of identifier characters; if it is empty,
                    // the next rule is tried.
                    while (!string.IsNullOrEmpty(text))
                    {
                        if (!IsNativeIdChar(text[0]))
                        {
                            break;
                        }
                        method += text[0];
                        text = text.Remove(0, 1);
                    }
                    if (!string.IsNullOrEmpty(method))
                    {
                        text = text.Trim();
                        arguments = "";
                        // Takes the text up to the first ")" as the argument list; without a ")",
                        // the rest of the line is taken. Example: "Foo::Bar (x, y) ret" gives
                        // method "Foo::Bar" and arguments "(x, y) ret".
                        if (text.StartsWith("("))
                        {
                            string s = "";
                            text = text.Remove(0, 1);
                            while (!string.IsNullOrEmpty(text))
                            {
                                if (text.StartsWith(")"))
                                {
                                    text = text.Remove(0, 1).Trim();
                                    break;
                                }
                                s += text[0];
                                text = text.Remove(0, 1);
                            }
                            s = s.Trim();
                            if (!string.IsNullOrEmpty(s))
                            {
                                arguments = "(" + s + ")";
                            }
                        }
                        if (!string.IsNullOrEmpty(text))
                        {
                            if (!string.IsNullOrEmpty(arguments))
                            {
                                arguments += " ";
                            }
                            arguments += text;
                        }
                        // An exit for a method that is not open is retried with the next rule when
                        // ordering does not matter; otherwise it is treated as an enter.
                        if (tag == Tags.Exit && validExitMethod != null && !validExitMethod(method))
                        {
                            if (!entry.OrderingMatters)
                            {
                                continue;
                            }
                            tag = Tags.Enter;
                        }
                        return true;
                    }
                }
            }
            method = null;
            arguments = null;
            tag = null;
            return false;
        }
    }
}
namespace JavaUtils.Trace.Native {
  using System;
  using System.Collections.Generic;
  using System.Text;
  
  using System.IO;

  using System.Runtime.InteropServices;
  using System.Diagnostics;
  using System.Globalization;

  using System.Data;

  public class SymbolLoader
  {
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Auto)]
        static extern uint GetShortPathName(
            [MarshalAs(UnmanagedType.LPTStr)]
            string lpszLongPath,
            [MarshalAs(UnmanagedType.LPTStr)]
            StringBuilder lpszShortPath,
            uint cchBuffer);

	private static uint TailHexNumber(string line)
	{
		// Reads the last space-separated token as hex: "Base of Code 00001000" gives 0x1000.
		return System.UInt32.Parse(line.Substring(line.LastIndexOf(' ') + 1), System.Globalization.NumberStyles.HexNumber);
	}

	private class AutoLoadLibraries : Libraries {

		/// <summary>
		/// Symbol lines take their offset from the 8 characters before "[" and their name from the
		/// text after "]". A symbol's address is codeBase + offset + image base: 0x1000 + 0x20 +
		/// 0x10000000 gives 0x10001020. Symbol lines read before a "Base of Code" line use a code
		/// base of 0.
		/// </summary>
		static Symbols LoadSymbols(uint newImageBase, TextReader stream)
		{
			uint codeBase = 0;

			Symbols symbols = new Symbols();
			
			while (true)
			{
				string line = stream.ReadLine();
				if (line == null) break;

				if (line.StartsWith("Base of Code"))
				{
					codeBase = TailHexNumber(line);
				}
				else
				if (line.StartsWith("Image Base"))
				{
					TailHexNumber(line);
				}
				else
				if (line.Contains(" S_GPROC32_VS97 ")
				||  line.Contains(" S_LPROC32_VS97 "))
				{
					int openBracket = line.IndexOf("[");
					int closeBracket = line.IndexOf("]");

					String id = line.Substring(closeBracket+1).Trim();


					uint offset = System.UInt32.Parse(line.Substring(openBracket-8,8), System.Globalization.NumberStyles.HexNumber);
					symbols.Add(codeBase + offset + newImageBase, id);

				}
			}

			return symbols;
		}
		private static string GetShortPath(string fileName)
		{
			uint cBuff = 260;
			StringBuilder buff = new StringBuilder((int)cBuff);
			GetShortPathName(fileName, buff, cBuff);
			return buff.ToString();
		}


		internal override Symbols LoadSymbols(Library sender)
		{
			// The file name is put between quotes on the cmd.exe line, so names containing a quote
			// get no symbols and no process is started.
			if (!String.IsNullOrEmpty(sender.FileName) && sender.FileName.IndexOf('"') >= 0)
			{
				return null;
			}

			string tempFile = Path.GetTempFileName();
			try
			{
				// The temporary file is removed first, so the Exists check below shows whether the
				// redirect wrote any output.
				File.Delete(tempFile);
				Process p = new Process();
				p.StartInfo.Arguments = String.Format("/C {0} \"{1}\" > \"{2}\"", GetShortPath(Java.Configuration.GetFullPath("dumppe.exe")), sender.FileName, tempFile);
				p.StartInfo.FileName = "cmd.exe";
				p.StartInfo.RedirectStandardError = true;
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.CreateNoWindow = true;

				ProcessHelper.RunWithErrorOutput(p);
				p.Dispose();

				if (File.Exists(tempFile))
				{
					TextReader stream = System.Text.FileStream.CreateReader(tempFile);
					try
					{
						return LoadSymbols(sender.ImageBase, stream);
					}
					finally
					{
						stream.Dispose();
					}
				}

				return null;
			}
			finally
			{
				File.Delete(tempFile);
			}
		}
	}

	/// <summary>
	/// "0x"-prefixed text is read as hex and other text as decimal; empty text gives 0, and invalid
	/// text throws from UInt32.Parse.
	/// </summary>
	public static uint Parse(string value)
	{
		if (string.IsNullOrEmpty(value)) return 0;

		value = value.ToLower();

		if (value.StartsWith("0x"))
		{
			return System.UInt32.Parse(value.Substring(2), System.Globalization.NumberStyles.HexNumber);
		}
		else
		{
			return System.UInt32.Parse(value);
		}
	}

	public static Libraries LoadProcessExplorerMap(string fileName)
	{
		Libraries libraries = new AutoLoadLibraries();

		DataTable table = null;
		try
		{
			TextReader stream = System.Text.FileStream.CreateReader(fileName);
			try
			{

				while (true)
				{
					string line = stream.ReadLine();
					if (line == null) break;

					// Only the table after the first "Process: " line and the line below it is
					// read, from the same reader. A file without such a line yields an empty list.
					if (line.StartsWith("Process: "))
					{
						// skip blank line
						stream.ReadLine();

						table = Csv.LoadTable(stream);
						break;
					}
				}
			}
			finally
			{
				stream.Dispose();
			}

			if (table != null)
			{

				foreach (DataRow row in table.Rows)
				{
					libraries.Add(row["Path"].ToString(), Parse(row["Base"].ToString()));
				}
			}
		}
		finally
		{
			if (table != null)
			{
				table.Dispose();
			}
		}

		return libraries;
	}
  }

  /// <summary>
  /// Libraries sorted by ImageBase, where each library's size runs up to the next library's base.
  /// </summary>
  public class Libraries : List<Library>, IComparer<Library>
  {
	private void UpdateItemSize(int index)
	{
		if (index < 0 || index >= Count)
		{
			return;
		}

		int nextIndex = index + 1;

		if (nextIndex >= 0 && nextIndex < Count)
		{
			// Example: bases 0x1000 and 0x5000 give the first a size of 0x4000. The last library
			// extends to uint.MaxValue.
			this[index].ImageSize = this[nextIndex].ImageBase - this[index].ImageBase;
		}
		else
		{
			this[index].ImageSize = uint.MaxValue - this[index].ImageBase;
		}
	}

	public Library Add(string fileName, uint imageBase)
	{
		Library item = new Library(this);

		item.FileName = fileName;
		item.ImageBase = imageBase;

		base.Add(item);

		base.Sort(this);

		int index = base.IndexOf(item);

		// The predecessor's end moves to the new item's base, so both sizes are recomputed after
		// the sort.
		UpdateItemSize(index - 1);
		UpdateItemSize(index);

		return item;
	}

	public string Map(uint offset)
	{
		for (int i = 0; i < base.Count; i++)
		{
			Library entry = this[i];

			if (entry.Contains(offset))
			{
				return entry.Map(offset);
			}
		}

		return null;
	}

        public int Compare(Library x, Library y)
        {
            // Explicit comparison is used because subtracting two uint values would wrap around.
            if (x.ImageBase == y.ImageBase) return 0;
            return x.ImageBase < y.ImageBase ? -1 : +1;
        }

	/// <summary>
	/// The base collection has no symbols, so Library.Map falls back to offsets.
	/// </summary>
	internal virtual Symbols LoadSymbols(Library sender)
	{
		return null;
	}
  }

  public class Symbol
  {
        public uint Offset;
        public string Name;
  }

  public class Symbols : List<Symbol>
  {
	/// <summary>
	/// Only an exact address match returns a name; the first match wins.
	/// </summary>
	public string Map(uint offset)
	{
		foreach (Symbol entry in this)
		{
			if (entry.Offset == offset)
			{
				return entry.Name;
			}
		}
		return null;
	}

        public Symbol Add(uint offset, string symbolName)
        {
                Symbol item = new Symbol();

                item.Name = symbolName;
                item.Offset = offset;

                base.Add(item);
                return item;
        }
  }

  public class Library
  {
	private Libraries _collection;

	public string FileName;
	public uint ImageBase;
	public uint ImageSize;

	private Symbols _symbols;

	public Library(Libraries collection)
	{
		this._collection = collection;
	}

	protected Symbols Symbols
	{
		get {

			// Loaded once. A null result is replaced by an empty list, so loading is not retried.
			if (_symbols == null)
			{
				this._symbols = _collection.LoadSymbols(this);
				if (_symbols == null)
				{
					_symbols = new Symbols();
				}
			}

			return _symbols;
		}
	}
	
	public bool Contains(uint offset)
	{
		return (offset >= ImageBase) && (offset < ImageBase + ImageSize);
	}

	internal string Map(uint offset)
	{
		if (!Contains(offset))
		{
			return null;
		}

		string symbolName = Symbols.Map(offset);

		if (String.IsNullOrEmpty(symbolName))
		{
			// Without a symbol, the offset from the image base is used: "C:\x\foo.dll" at
			// 0x10000000 with address 0x10001234 gives "foo.dll!@1234".
			symbolName = "@" + (offset - ImageBase).ToString("x");
		}

		return Path.GetFileName(FileName) + "!" + symbolName;
	}
  }
}

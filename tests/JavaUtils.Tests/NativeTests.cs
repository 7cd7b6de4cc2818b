/*
 * Exercises the decoding of free-style trace lines. It covers the end-to-end decode job run as a
 * separate process, with the parser rules from JavaUtils.ini, a module map and a hand-built PE
 * file for symbols. It also covers the pieces the job rests on: BracketMatch cuts, ordering in
 * BracketMatches, enter/exit choice in Injects, address ranges in Libraries and number parsing in
 * SymbolLoader. One test overwrites the shipped JavaUtils.ini and restores it in a finally block,
 * so it shares that file with the other tests.
 */
using System;
using System.IO;
using System.Text;
using JavaUtils.Trace;
using JavaUtils.Trace.Native;
using Xunit;

namespace JavaUtils.Tests
{
    /// <summary>
    /// Decoding free-style (native) trace lines through the parser rules of JavaUtils.ini, with
    /// addresses resolved through a module map.
    /// </summary>
    public class NativeTests
    {
        /// <summary>
        /// Writes the values one after another starting at at, advancing by each value's length. A
        /// string is written as ASCII, a ushort as 2 bytes and a byte as 1 byte, all in
        /// BitConverter's byte order. Any other value is cast to uint, so numbers must be passed as
        /// uint literals (64u, not 64), or the unboxing cast throws InvalidCastException.
        /// </summary>
        private static void Put(byte[] image, int at, params object[] values)
        {
            foreach (object value in values)
            {
                byte[] bytes = value is string ? Encoding.ASCII.GetBytes((string)value)
                    : value is ushort ? BitConverter.GetBytes((ushort)value)
                    : value is byte ? new byte[] { (byte)value } : BitConverter.GetBytes((uint)value);
                bytes.CopyTo(image, at);
                at += bytes.Length;
            }
        }

        /// <summary>
        /// A PE32 file with one section at 0x1000, base of code 0x1000, image base 0x10000000, and
        /// COFF symbols: the functions Ns::Cls::run at 0x1010 and helper at 0x1040, and a data
        /// symbol.
        /// </summary>
        public static byte[] PeFile()
        {
            // The last Put writes 4 + 13 bytes at 406, ending at 423, which is exactly this length
            // (352 + 54 + 17). The three records at 352, 370 and 388 are each 18 bytes apart.
            byte[] image = new byte[352 + 3 * 18 + 4 + 13];
            Put(image, 0, "MZ");
            Put(image, 0x3c, 64u);
            Put(image, 64, "PE\0\0", (ushort)0x14c, (ushort)1, 0u, 352u, 3u, (ushort)224, (ushort)0x2102);
            Put(image, 88, (ushort)0x10b);
            Put(image, 88 + 20, 0x1000u);
            Put(image, 88 + 28, 0x10000000u);
            Put(image, 312, ".text\0\0\0", 0x100u, 0x1000u);
            Put(image, 352, 0u, 4u, 0x10u, (ushort)1, (ushort)0x20, (byte)2, (byte)0);
            Put(image, 370, "helper\0\0", 0x40u, (ushort)1, (ushort)0x20, (byte)3, (byte)0);
            Put(image, 388, "data\0\0\0\0", 0x80u, (ushort)1, (ushort)0, (byte)2, (byte)0);
            Put(image, 406, 17u, "Ns::Cls::run\0");
            return image;
        }

        [Fact]
        public void NativeCallsDecodeWithAddressesResolvedThroughTheModuleMap()
        {
            using (TempFolder folder = new TempFolder())
            {
                File.WriteAllBytes(folder["module.dll"], PeFile());
                // The map is tab-separated with a header row. It places module.dll at 0x10000000,
                // so log address 0x10001010 is offset 0x1010, the run symbol.
                folder.Write("modules.txt", "Process: app.exe Pid: 12\n\nName\tDescription\tPath\tBase\tSize\nmodule.dll\tTest\t" + folder["module.dll"] + "\t0x10000000\t0x10000\n");
                folder.Write("native.log",
                    "1f4:Thread-1!ENTER Ns::Cls::run (@0x10001010)\n" +
                    "1f5:Thread-2!ENTER Ns::Cls::work (@0x10001020)\n" +
                    "1f6:Thread-2!ENTER Other::go (@0x00400000)\n" +
                    "1f7:Thread-2!EXIT Other::go\n" +
                    "1f8:Thread-2!EXIT Ns::Cls::work\n" +
                    "1f9:Thread-1!EXIT Ns::Cls::run\n");
                // The parser rules come from the JavaUtils.ini that ships beside the program.
                string program = Java.Configuration.GetFullPath("JavaUtils");
                // The program runs as its own process in the temp folder, so the relative file
                // names resolve there. The call throws if the exit code is nonzero.
                JavaProgram.Run(program, "decode native.log out.csv -map modules.txt", folder.Path);
                string table = File.ReadAllText(folder["out.csv"]);
                // An address that hits a symbol is shown as module!symbol. "Thread-1" becomes
                // JThread1, and an enter line is drawn with "┌" at its nesting depth. The doubled
                // quotes come from CSV quoting.
                Assert.Contains("\"(\"\"module.dll!Ns::Cls::run\"\")\",>Ns::Cls::run,JThread1,  ┌ Ns::Cls::run,", table);
                // 0x10001020 lies inside the module but on no symbol start, so it is shown as the
                // module name plus the hex offset 1020.
                Assert.Contains("\"(\"\"module.dll!@1020\"\")\",>Ns::Cls::work,JThread2,", table);
                // 0x00400000 is below every mapped base, so the address text stays as it was
                // logged.
                Assert.Contains("(@0x00400000),>Other::go,JThread2,", table);
                Assert.Contains(",<Ns::Cls::run,JThread1,  └ Ns::Cls::run,", table);
                Assert.Contains("(@0x00400000),<Other::go,JThread2,", table);

                JavaProgram.Run(program, "decode native.log out.xls -filter -map modules.txt", folder.Path);
                // With -filter and an .xls target, a class graph is written as well. The native
                // class Ns::Cls appears under a "<native>" package, escaped for XML.
                Assert.Contains("&lt;native&gt;.Ns.Cls", File.ReadAllText(folder["out-classes.graphml"]));
            }
        }

        [Fact]
        public void InstallerLogLinesAreParsedOnlyWhenListedAsSingleThreaded()
        {
            string ini = Java.Configuration.GetFullPath("JavaUtils.ini");
            string shipped = File.ReadAllText(ini);
            using (TempFolder folder = new TempFolder())
            {
                string text = "2024-01-01\t10:00:00\tENTER Setup::run\n2024-01-01\t10:00:01\tEXIT Setup::run\n";
                folder.Write("install.log", text);
                folder.Write("other.log", text);
                // The replacement ini holds only the Prefix rule and the single-threaded list. The
                // listed path has a different folder, yet install.log in the temp folder still
                // matches, so the match goes by file name.
                File.WriteAllText(ini, "[FreeStyleParser.Rules]\nenter=Prefix,ENTER ,EXIT \n[FreeStyleParser]\nsingleThreadedLogs=c:\\logs\\install.log\n");
                try
                {
                    JavaUtils.Trace.Decoder.LogToXls(folder["install.log"], folder["install.compare"], null, "compare", false, false, null, "words.csv", null);
                    // In the listed log, ENTER/EXIT become ">" and "<" under thread T01.
                    Assert.Equal("T01   0 > Setup::run\nT01   0 < Setup::run\n", File.ReadAllText(folder["install.compare"]).Replace("\r", ""));
                    JavaUtils.Trace.Decoder.LogToXls(folder["other.log"], folder["other.compare"], null, "compare", false, false, null, "words.csv", null);
                    // The same text in an unlisted log is not parsed into calls; each line is kept
                    // raw and marked "!".
                    Assert.Equal("T01   0 ! ENTER Setup::run\nT01   0 ! EXIT Setup::run\n", File.ReadAllText(folder["other.compare"]).Replace("\r", ""));
                }
                finally
                {
                    // Restores the shipped file even when an assertion fails, since other tests
                    // read the same JavaUtils.ini.
                    File.WriteAllText(ini, shipped);
                }
            }
        }

        [Fact]
        public void BracketMatchCutsAtItsPositionAndLimit()
        {
            string rest;
            // A Prefix cut drops the code and the spaces after it: "ENTER  f(x)" keeps only
            // "f(x)".
            Assert.True(new BracketMatch(BracketPosition.Prefix, "ENTER ", "EXIT ", 0).Match("ENTER  f(x)", "ENTER ", out rest));
            Assert.Equal("f(x)", rest);
            // A Suffix cut drops "-end" and, as this case shows, the leftover " - " before it,
            // leaving "f".
            Assert.True(new BracketMatch(BracketPosition.Suffix, "-begin", "-end", 0).Match("f - -end", "-end", out rest));
            Assert.Equal("f", rest);
            // A Middle code is removed from inside the text, joining both sides.
            Assert.True(new BracketMatch(BracketPosition.Middle, ">>", "<<", 0).Match("a>>b", ">>", out rest));
            Assert.Equal("ab", rest);
            // A positive limit cuts only that many characters from the code's start: 3 of "ENTER:"
            // are removed and "ER:f" is left.
            Assert.True(new BracketMatch(BracketPosition.Prefix, "ENTER:", "EXIT:", 3).Match("ENTER:f", "ENTER:", out rest));
            Assert.Equal("ER:f", rest);
            // A negative limit keeps the code but for its last two characters: "Enter" becomes
            // "Ent".
            Assert.True(new BracketMatch(BracketPosition.Prefix, "Enter", "Leave", -2).Match("Enter f", "Enter", out rest));
            Assert.Equal("Ent f", rest);
            // The line must begin with the code asked for, so an EXIT line does not match the
            // ENTER code.
            Assert.False(new BracketMatch(BracketPosition.Prefix, "ENTER ", "EXIT ", 0).Match("EXIT f", "ENTER ", out rest));
            // A null code never matches.
            Assert.False(new BracketMatch(BracketPosition.Prefix, null, "EXIT ", 0).Match("EXIT f", null, out rest));
        }

        [Fact]
        public void BracketMatchesTryLongerPairsFirstAndSuffixesOnATie()
        {
            BracketMatches matches = new BracketMatches();
            matches.Add(BracketPosition.Prefix, "a", "b", 0);
            matches.Add(BracketPosition.Middle, "ccc", "ddd", 0);
            matches.Add(BracketPosition.Suffix, "e", "f", 0);
            // The three-character pair is tried first, because longer pairs sort ahead.
            Assert.Equal("ccc", matches[0].EnterCode);
            // Suffix "e" and Prefix "a" tie on length one, and the suffix comes first.
            Assert.Equal(BracketPosition.Suffix, matches[1].Position);
            Assert.Equal(BracketPosition.Prefix, matches[2].Position);
        }

        [Fact]
        public void ExitOfAMethodNotOpenIsSkippedOrReadAsEnter()
        {
            string method, arguments, tag;
            Injects distinct = new Injects();
            distinct.Add(BracketPosition.Prefix, "ENTER ", "EXIT ", 0);
            // The predicate says whether a method is open. An open f makes the exit line an exit
            // ("<"), and the text after the method name is kept as arguments: "(1) const".
            Assert.True(distinct.Parse("EXIT f (1) const", out method, out arguments, out tag, m => m == "f"));
            Assert.Equal("<|f|(1) const", tag + "|" + method + "|" + arguments);
            // An exit of a method that is not open gives false, so the line is skipped.
            Assert.False(distinct.Parse("EXIT g", out method, out arguments, out tag, m => false));

            Injects same = new Injects();
            same.Add(BracketPosition.Prefix, "CALL ", "CALL ", 0);
            // When the enter and exit codes are the same, a method that is not open is read as an
            // enter (">"). The bare "()" leaves the arguments empty.
            Assert.True(same.Parse("CALL g()", out method, out arguments, out tag, m => false));
            Assert.Equal(">|g|", tag + "|" + method + "|" + arguments);
            // The same line with g open is read as an exit.
            Assert.True(same.Parse("CALL g()", out method, out arguments, out tag, m => m == "g"));
            Assert.Equal("<", tag);

            Injects half = new Injects();
            half.Add(BracketPosition.Prefix, "ENTER ", null, 0);
            // A pair with no exit code parses nothing, not even its enter line. Here the predicate
            // is null.
            Assert.False(half.Parse("ENTER f", out method, out arguments, out tag, null));
        }

        [Fact]
        public void LibrariesReachToTheNextBaseAndMapOffsets()
        {
            Libraries libraries = new Libraries();
            Library high = libraries.Add("/x/high.dll", 0x20000000);
            Library low = libraries.Add("/x/low.dll", 0x10000000);
            // Each library's size reaches to the next higher base: 0x20000000 − 0x10000000 =
            // 0x10000000.
            Assert.Equal(0x10000000u, low.ImageSize);
            // The highest library reaches to 0xffffffff.
            Assert.Equal(0xffffffffu - 0x20000000u, high.ImageSize);
            libraries.Add("/x/mid.dll", 0x18000000);
            // Adding mid.dll between the two shrinks low's size to 0x18000000 − 0x10000000 =
            // 0x8000000.
            Assert.Equal(0x8000000u, low.ImageSize);
            // Map gives the file name without its folder and the hex offset from the base:
            // 0x18000010 − 0x18000000 = 0x10.
            Assert.Equal("mid.dll!@10", libraries.Map(0x18000010));
            // An address below every base maps to null.
            Assert.Null(libraries.Map(0x100));
        }

        [Fact]
        public void SymbolLoaderParsesHexAndDecimal()
        {
            // The "0X" prefix is recognised in upper case, and the rest is read as hex.
            Assert.Equal(0x10001010u, SymbolLoader.Parse("0X10001010"));
            Assert.Equal(42u, SymbolLoader.Parse("42"));
            // An empty string gives 0 instead of throwing.
            Assert.Equal(0u, SymbolLoader.Parse(""));
            // A hex prefix with invalid digits throws FormatException.
            Assert.Throws<FormatException>(() => SymbolLoader.Parse("0xzz"));
        }
    }
}

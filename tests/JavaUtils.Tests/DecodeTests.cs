/*
 * Runs Decoder.LogToXls on one fixed two-thread log and checks each output kind it picks from the
 * output file's extension: csv, xls, mdb (read back through SQLite), log and compare. It also
 * checks the components, links and graph files written when filtering is on, collapsing and
 * exclusion, renaming through a word list, and the check that refuses unusable logs.
 */
using System.Data;
using System.IO;
using JavaUtils.Trace;
using Microsoft.Data.Sqlite;
using Xunit;

namespace JavaUtils.Tests
{
    /// <summary>
    /// The decode job as the start runs it: Decoder.LogToXls with the output's extension.
    /// </summary>
    public class DecodeTests
    {
        /// <summary>
        /// After the leading field and the thread name, '&gt;' enters a method, '&lt;' leaves it,
        /// '=' gives a value ("n:" marks argument n, no prefix marks the return value), and '!' is
        /// a message.
        /// </summary>
        public const string TwoThreadLog =
            "3e8:main>void demo.Main.main(java.lang.String[])\n" +
            "3e9:main>int demo.Calc.add(int, int)\n" +
            "3e9:main=0:2\n" +
            "3e9:main=1:3\n" +
            "3ea:main=5\n" +
            "3ea:main<int demo.Calc.add(int, int)\n" +
            "3eb:Thread-1>void demo.Worker.run()\n" +
            "3ec:Thread-1>java.lang.String demo.Worker.name(java.lang.String)\n" +
            "3ec:Thread-1=0:\"abc\n" +
            "3ed:Thread-1=\"abcX\n" +
            "3ed:Thread-1<java.lang.String demo.Worker.name(java.lang.String)\n" +
            "3ee:Thread-1<void demo.Worker.run()\n" +
            "3ef:main!hello\n" +
            "3f0:main<void demo.Main.main(java.lang.String[])\n";

        private static string Decode(TempFolder folder, string output, bool filter, bool collapse, string[] exclude)
        {
            string log = folder.Write("run.log", TwoThreadLog);
            string result = folder[output];
            // The extension without its dot selects the format, for example "out.csv" gives "csv".
            Decoder.LogToXls(log, result, null, Path.GetExtension(output).TrimStart('.'), filter, collapse, exclude, "words.csv", null);
            return result;
        }

        [Fact]
        public void CsvHasARowForEachEntryAndAThreadNameRowBeforeEachThread()
        {
            using (TempFolder folder = new TempFolder())
            {
                string[] lines = File.ReadAllLines(Decode(folder, "out.csv", false, false, null));
                Assert.Equal("No,Stamp,Tag,Method,Thread,JThread1,JThread2", lines[0].TrimStart('\uFEFF'));
                // One header row, one thread-name row for each of the 2 threads, and 9 entry rows.
                // The arguments fold into their enter row and the return value into its leave row:
                // main>, add>(2,3), add<=5, run>, name>("abc"), name<="abcX", run<, !hello, main<.
                Assert.Equal(1 + 2 + 9, lines.Length);
                Assert.StartsWith("9,\"00:00:00,000\",\"(\"\"Thread-Main\"\")\",SetThreadName(char[]),JThread1", lines[1]);
                Assert.StartsWith("20,\"00:00:00,001\",\"(2,3)\",\">demo.Calc.add(int, int)\"", lines[3]);
                Assert.StartsWith("60,\"00:00:00,002\",=5,\"<demo.Calc.add(int, int)\"", lines[4]);
                Assert.Contains("\"(\"\"Thread-1\"\")\"", lines[5]);
                // The last columns draw the call tree, one box-drawing column for each nesting
                // level.
                Assert.StartsWith("80,\"00:00:00,004\",\"(\"\"abc\"\")\",>demo.Worker.name(java.lang.String),JThread2,  │,  │┌ demo.Worker.name", lines[7]);
                Assert.Contains("=\"\"abcX\"\"", lines[8]);
                Assert.Contains("├ hello", lines[10]);
            }
        }

        [Fact]
        public void XlsAndMdbHoldTheSameTableInSheet1()
        {
            using (TempFolder folder = new TempFolder())
            {
                DataTable sheet = Xls.LoadTable(Decode(folder, "out.xls", false, false, null), "Sheet1");
                // The same 11 data rows as the csv. Row 3 is add's leave row: 0 thread name, 1
                // main>, 2 add>, 3 add< with =5.
                Assert.Equal(11, sheet.Rows.Count);
                Assert.Equal("<demo.Calc.add(int, int)", sheet.Rows[3]["Method"]);
                Assert.Equal("=5", sheet.Rows[3]["Tag"]);

                // Without pooling, disposing the connection releases the file, so the folder can
                // be removed.
                using (SqliteConnection db = new SqliteConnection("Data Source=" + Decode(folder, "out.mdb", false, false, null) + ";Pooling=False"))
                {
                    db.Open();
                    SqliteCommand count = new SqliteCommand("SELECT COUNT(*), (SELECT Tag FROM Sheet1 WHERE Method = '<demo.Calc.add(int, int)') FROM Sheet1 WHERE Thread = 'JThread2'", db);
                    using (SqliteDataReader reader = count.ExecuteReader())
                    {
                        reader.Read();
                        // JThread2 has 5 rows: its thread-name row, run>, name>, name< and run<.
                        Assert.Equal(5L, reader.GetInt64(0));
                        Assert.Equal("=5", reader.GetString(1));
                    }
                }
            }
        }

        [Fact]
        public void LogKeepsIdsAndStampsWhileCompareDropsThem()
        {
            using (TempFolder folder = new TempFolder())
            {
                string[] log = File.ReadAllLines(Decode(folder, "out.log", false, false, null));
                Assert.Equal(" 20 00:00:00,001 T01   1 . > int demo.Calc.add(int, int)", log[1]);
                string[] compare = File.ReadAllLines(Decode(folder, "out.compare", false, false, null));
                Assert.Equal("T02   2 . . = \"abcX", compare[9]);
                // Compare keeps every line and drops only the leading columns.
                Assert.Equal(log.Length, compare.Length);
            }
        }

        [Fact]
        public void FilterWritesComponentsLinksAndGraphsWithDrillDown()
        {
            using (TempFolder folder = new TempFolder())
            {
                // Filtering is on, which is expected to add the Components and Links sheets, the
                // graphml files and the out-details folder.
                string xls = Decode(folder, "out.xls", true, false, null);
                DataTable links = Xls.LoadTable(xls, "Links");
                Assert.Contains(links.Select("LinkKind = 'MethodToMethodCall'"), row =>
                    (string)row["SourceId"] == "void demo.Main.main(java.lang.String[])" && (string)row["TargetId"] == "int demo.Calc.add(int, int)");
                Assert.NotEmpty(Xls.LoadTable(xls, "Components").Select("ItemName = 'name'"));
                foreach (string kind in new string[] { "classes", "methods", "packages", "hierarchy" })
                {
                    Assert.True(File.Exists(folder["out-" + kind + ".graphml"]));
                    Assert.True(File.Exists(folder["out-" + kind + "-threaded.graphml"]));
                }
                Assert.Contains("demo.Worker", File.ReadAllText(folder["out-classes.graphml"]));
                Assert.NotEmpty(Directory.GetFiles(folder["out-details"], "*.graphml"));
            }
        }

        [Fact]
        public void CollapseFoldsALeafCallAndExcludeDropsACall()
        {
            using (TempFolder folder = new TempFolder())
            {
                // "Calc" excludes every add row, and collapsing folds the leaf call name into one
                // row holding its arguments and return value.
                string text = File.ReadAllText(Decode(folder, "out.csv", false, true, new string[] { "Calc" }));
                Assert.DoesNotContain("Calc", text);
                Assert.Contains("\"(\"\"abc\"\")=\"\"abcX\"\"\",demo.Worker.name(java.lang.String)", text);
            }
        }

        [Fact]
        public void WordListNamesAHexWordAgain()
        {
            using (TempFolder folder = new TempFolder())
            {
                folder.Write("words.csv", "Word;ID\nvoid demo.Main.main(java.lang.String[]);1F\n");
                // The log uses "#1f" and "#1F" against the list's "1F"; the test expects the name
                // from the list either way.
                string log = folder.Write("run.log", "1:main>#1f\n2:main<#1F\n");
                Decoder.LogToXls(log, folder["out.log"], null, "log", false, false, null, "words.csv", null);
                Assert.Contains("> void demo.Main.main(java.lang.String[])", File.ReadAllText(folder["out.log"]));
            }
        }

        [Fact]
        public void EmptyOrBinaryLogIsRefused()
        {
            using (TempFolder folder = new TempFolder())
            {
                Assert.False(Decoder.IsValid(folder.Write("empty.log", "")));
                // Bytes that are not a text log are refused just like an empty or missing file.
                File.WriteAllBytes(folder["binary.log"], new byte[] { 0x50, 0x4b, 3, 4, 0, 0, 1, 2 });
                Assert.False(Decoder.IsValid(folder["binary.log"]));
                Assert.True(Decoder.IsValid(folder.Write("run.log", TwoThreadLog)));
                Assert.False(Decoder.IsValid(folder["missing.log"]));
            }
        }
    }
}

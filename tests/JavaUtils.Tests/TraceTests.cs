/*
 * Compiles a small Java program into a jar, rewrites it with Encoder.Trace, runs it with java and
 * checks the raw log and what Decoder makes of it. The Java source passes and returns int, long,
 * String and byte[], has a synchronized method, waits and notifies between two threads and writes
 * a field. Every test compiles a fresh jar through Jar. Other tests check the rewritten bytecode
 * of a synchronized method, turning entries off through a spreadsheet, and logging names as hex
 * words kept in a WordList file.
 */
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using JavaUtils.Assembler;
using JavaUtils.Trace;
using Xunit;

namespace JavaUtils.Tests
{
    /// <summary>
    /// Instrumenting an archive with trace.Log, running it, and decoding what it logged.
    /// </summary>
    public class TraceTests
    {
        /// <summary>
        /// The output "result 9 42 ABC 3 2" comes from square(3), twice(21L), shout("abc"), a
        /// three-byte array and hits = 2: one hit from the thread and one from main after join.
        /// </summary>
        public const string Main =
            "package demo;\n" +
            "public class Main {\n" +
            "  private int hits; private boolean ready;\n" +
            "  synchronized void hit() { hits++; }\n" +
            "  static long twice(long v) { return v * 2; }\n" +
            "  static int square(int v) { return v * v; }\n" +
            "  static String shout(String s) { return s.toUpperCase(); }\n" +
            "  static byte[] bytes(byte[] b) { return b; }\n" +
            "  synchronized void await() throws InterruptedException { while (!ready) wait(); }\n" +
            "  synchronized void signal() { ready = true; notifyAll(); }\n" +
            "  public static void main(String[] args) throws Exception {\n" +
            "    final Main m = new Main();\n" +
            "    Thread t = new Thread(new Runnable() { public void run() { m.hit(); m.signal(); } });\n" +
            "    t.start(); m.await(); t.join(); m.hit();\n" +
            "    System.out.println(\"result \" + square(3) + \" \" + twice(21L) + \" \" + shout(\"abc\") + \" \" + bytes(new byte[] {1, 10, -1}).length + \" \" + m.hits);\n" +
            "  }\n" +
            "}\n";

        private static string Jar(TempFolder folder)
        {
            // The jar lands in the test's folder, and runs use folder.Path as working directory so
            // the relative -cp app.jar finds it.
            JavaProgram.Compile(folder, "app.jar", "demo/Main.java", Main);
            return folder["app.jar"];
        }

        [Fact]
        public void TracedJarLogsCallsValuesAndLocksThatDecodeShows()
        {
            using (TempFolder folder = new TempFolder())
            {
                string jar = Jar(folder);
                // Trace returns true when it rewrites the jar; the same call on the already traced
                // jar at the end returns false.
                Assert.True(Encoder.Trace(jar, true, true, true, true, new Filter(), false, null));
                string log = JavaProgram.Run("java", "-cp app.jar demo.Main", folder.Path);
                File.WriteAllText(folder["run.log"], log);

                Assert.Contains("\nresult 9 42 ABC 3 2\n", log);
                // Program output and trace lines share one stream, hence the (?m) anchors. A trace
                // line is a hex value, a colon, the thread name, ">" and the signature. wait
                // carries a braced hex value, the write to ready shows as a call to
                // _set_ready(boolean), and the byte array is logged as hex 1, a, ff for 1, 10, -1.
                Assert.Matches("(?m)^[0-9a-f]+:main>void demo.Main.main\\(java.lang.String\\[\\]\\)$", log);
                Assert.Matches("(?m)^[0-9a-f]+:Thread-0>void demo.Main\\$1.run\\(\\)$", log);
                Assert.Matches("(?m)^[0-9a-f]+:main>\\{[0-9a-f]+\\}void java.lang.Object.wait\\(\\)$", log);
                Assert.Matches("(?m)^[0-9a-f]+:Thread-0>void demo.Main._set_ready\\(boolean\\)$", log);
                Assert.Matches("(?m)^[0-9a-f]+:main=0:x\\[1,a,ff$", log);

                // The csv names main JThread1 and the Runnable JThread2. It writes arguments as
                // "(…)" on ">" rows and results as "=…" on "<" rows, and shows bytes as unsigned
                // decimals, so -1 becomes 255. Cells with commas or quotes are quoted, with inner
                // quotes doubled.
                Decoder.LogToXls(folder["run.log"], folder["run.csv"], null, "csv", false, false, null, "words.csv", null);
                string table = File.ReadAllText(folder["run.csv"]);
                Assert.Contains(",(3),>demo.Main.square(int),JThread1,", table);
                Assert.Contains(",=42,<demo.Main.twice(long),JThread1,", table);
                Assert.Contains("\"=\"\"ABC\"\"\",<demo.Main.shout(java.lang.String),JThread1,", table);
                Assert.Contains("\"([1,10,255])\",>demo.Main.bytes(byte[]),JThread1,", table);
                Assert.Contains(",>demo.Main$1.run(),JThread2,", table);

                Assert.False(Encoder.Trace(jar, true, true, true, true, new Filter(), false, null));
            }
        }

        [Fact]
        public void SynchronizedMethodIsRenamedAndWrapped()
        {
            using (TempFolder folder = new TempFolder())
            {
                string jar = Jar(folder);
                Encoder.Trace(jar, false, false, true, false, new Filter(), false, null);
                using (Archive archive = new Archive(jar, FileMode.Open, FileAccess.Read))
                {
                    foreach (Assembler.ClassFile cf in archive.Classes)
                    {
                        if (cf.Name != "demo.Main")
                            continue;
                        // hit keeps its synchronized body as __hit, which calls trace.Log.leave. A
                        // new unsynchronized hit calls trace.Log.enter with an object and a string
                        // and invokes __hit.
                        XmlNode body = cf.Code.Root.SelectSingleNode("class/method[@name='__hit']");
                        Assert.Contains("synchronized", body.Attributes["access"].Value);
                        XmlNode wrapper = cf.Code.Root.SelectSingleNode("class/method[@name='hit']");
                        Assert.DoesNotContain("synchronized", wrapper.Attributes["access"].Value);
                        Assert.NotNull(wrapper.SelectSingleNode("code/INVOKEVIRTUAL[@name='__hit' and @owner='demo.Main']"));
                        Assert.NotNull(wrapper.SelectSingleNode("code/INVOKESTATIC[@owner='trace.Log' and @name='enter' and @desc='void (java.lang.Object, java.lang.String)']"));
                        Assert.NotNull(body.SelectSingleNode("code/INVOKESTATIC[@owner='trace.Log' and @name='leave']"));
                    }
                }
                Assert.Contains("result 9 42 ABC 3 2", JavaProgram.Run("java", "-cp app.jar demo.Main", folder.Path));
            }
        }

        [Fact]
        public void FilterSpreadsheetTurnsOneMethodOff()
        {
            using (TempFolder folder = new TempFolder())
            {
                string jar = Jar(folder);
                string filter = folder["filter.xls"];
                // The archive only feeds names into a copy of the template and is closed before
                // Trace rewrites the jar.
                using (Archive archive = new Archive(jar, FileMode.Open, FileAccess.Read))
                {
                    Configuration.CopyTemplate("JavaUtilsXRef.xls", filter);
                    Commands.CollectNames(archive, true).Save(filter, true);
                }
                DataTable components = Xls.LoadTable(filter, "Components");
                // Select(...)[0] throws when no row matches, so these Ids must match CollectNames'
                // names exactly: return type, qualified name and parameter types.
                components.Select("Id = 'int demo.Main.square(int)'")[0]["Trace"] = "No";
                Xls.SaveTable(components, filter);
                DataTable links = Xls.LoadTable(filter, "Links");
                links.Select("SourceId = 'void demo.Main.hit()' AND TargetId LIKE '%<synchronized>%'")[0]["Trace"] = "No";
                Xls.SaveTable(links, filter);

                Encoder.Trace(jar, false, true, true, false, new Filter(filter), false, null);
                string log = JavaProgram.Run("java", "-cp app.jar demo.Main", folder.Path);
                Assert.DoesNotContain("square", log);
                Assert.Contains(">long demo.Main.twice(long)", log);
                Assert.Contains("result 9 42 ABC 3 2", log);
                // hit's lock is off at both ends; await's and signal's are logged in pairs.
                Assert.Equal(2, Regex.Matches(log, ">\\{\\w+\\}java.lang.Object java.lang.Object.<synchronized>").Count);
                Assert.Equal(2, Regex.Matches(log, "<java.lang.Object java.lang.Object.<synchronized>").Count);
            }
        }

        [Fact]
        public void WordListWritesHexWordsThatDecodeNamesAgain()
        {
            using (TempFolder folder = new TempFolder())
            {
                string jar = Jar(folder);
                // The last two arguments turn on hex words and name the word-list file; the log
                // then shows "#" and uppercase hex in place of each signature.
                Encoder.Trace(jar, false, true, false, false, new Filter(), true, folder["words.csv"]);
                string log = JavaProgram.Run("java", "-cp app.jar demo.Main", folder.Path);
                Assert.Matches("(?m)^[0-9a-f]+:main>#[0-9A-F]+$", log);
                Assert.DoesNotContain("demo.Main.square", log);
                File.WriteAllText(folder["run.log"], log);
                Decoder.LogToXls(folder["run.log"], folder["run.compare"], null, "compare", false, false, null, "words.csv", null);
                Assert.Contains("> int demo.Main.square(int)", File.ReadAllText(folder["run.compare"]));
            }
        }

        [Fact]
        public void WordListAddsOnceAndLooksUpBothWays()
        {
            using (TempFolder folder = new TempFolder())
            {
                // The ID is the text after the last semicolon, so the word "a;b" keeps its
                // semicolon and has ID 0x1F; the first line is a header.
                folder.Write("w.csv", "Word;ID\na;b;1F\n");
                using (WordList words = new WordList(folder["w.csv"]))
                {
                    Assert.Equal(0x1f, words.Add("a;b"));
                    // A new word gets the highest ID plus one, 0x1F + 1 = 0x20, and adding it
                    // again returns the same ID.
                    Assert.Equal(0x20, words.Add("x"));
                    Assert.Equal(0x20, words.Add("x"));
                    Assert.Equal("x", words.At(0x20));
                    Assert.Equal("a;b", words.At(0x1f));
                    Assert.Null(words.At(5));
                }
                // Disposing appends "x;20" in uppercase hex; carriage returns are stripped so
                // either line ending passes.
                Assert.Equal("Word;ID\na;b;1F\nx;20\n", File.ReadAllText(folder["w.csv"]).Replace("\r", ""));
            }
            // With no file, numbering starts at 1.
            using (WordList memory = new WordList())
                Assert.Equal(1, memory.Add("x"));
        }
    }
}

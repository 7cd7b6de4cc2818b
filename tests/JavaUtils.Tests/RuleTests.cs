/*
 * Tests the rules that decoding and cross-referencing rely on. These include link weights and ids
 * in CrossReference, IniFile and Csv parsing, sheet replacement in Xls, and how ThreadFlows
 * repairs an unbalanced exit in a shared Log. They also cover the cut limits of BracketMatch, the
 * order of includes and excludes in ClassFilter, and how Filter combines trace statuses on nodes
 * and links. Each test builds its own objects; file-based ones work in a TempFolder.
 */
using System.Data;
using System.IO;
using JavaUtils.Assembler;
using JavaUtils.Trace;
using JavaUtils.Trace.Native;
using Xunit;

namespace JavaUtils.Tests
{
    /// <summary>
    /// The rules that the decode and cross-reference jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void LinksCountWeightsAndShiftIds()
        {
            CrossReference xref = new CrossReference(true);
            XRefNode a = xref.Add("demo.A", "f", "void ()", XRefNode.ItemKinds.Method, XRefNode.Locations.Internal);
            XRefNode b = xref.Add("demo.B", "g", "int (int)", XRefNode.ItemKinds.Method, XRefNode.Locations.Internal);
            XRefLink first = xref.LinkMethods(a, b);
            // Linking the same two methods again returns the existing link, and each call adds 1
            // to its weight, so two calls give 2.
            Assert.Same(first, xref.LinkMethods(a, b));
            Assert.Equal(2, first.Weight);
            // A link added directly with false starts at weight 0.
            Assert.Equal(0, xref.Links.Add(a, b, XRefLink.LinkKinds.Contains, false).Weight);
            Assert.Same(first, xref.Find(a, b));
            // Links can be found by full signature: the return type from "void ()" is placed
            // before class.method and the parameters follow, e.g. "void demo.A.f()".
            Assert.Same(first, xref.Links.Find("void demo.A.f()", "int demo.B.g(int)"));
            // Links are directed, so b to a is not found.
            Assert.Null(xref.Find(b, a));

            XRefLink parent = xref.Links.Find(xref.FindClass("demo.A", XRefNode.Locations.Any), xref.FindClass("demo.B", XRefNode.Locations.Any));
            // The method link's parent is the link between the two methods' classes.
            Assert.Equal(parent.UniqueId, first.UniqueIdOfParent);
            int count = xref.Links.Count;
            int oldId = first.UniqueId;
            // OffsetLinkIndexes adds 100 to every link id and returns 100 + count, the first id
            // after the shifted range.
            Assert.Equal(100 + count, xref.OffsetLinkIndexes(100));
            Assert.Equal(oldId + 100, first.UniqueId);
            // Parent ids move along with the ids, so the parent still matches.
            Assert.Equal(parent.UniqueId, first.UniqueIdOfParent);
            XRefLink top = xref.Links.Find(xref.Find("demo", null, null, XRefNode.ItemKinds.Package, XRefNode.Locations.Any), xref.Find("demo", null, null, XRefNode.ItemKinds.Package, XRefNode.Locations.Any));
            // The package-to-package link for "demo" is at the top, and its parent id is 0.
            Assert.Equal(0, top.UniqueIdOfParent);
        }

        [Fact]
        public void IniFileReadsSectionsKeysAndLists()
        {
            using (TempFolder folder = new TempFolder())
            {
                string file = folder.Write("JavaUtils.ini", "; comment\n[FreeStyleParser.Rules]\nenter=Prefix,ENTER ,EXIT \nfix = Replace,a,b\n[FreeStyleParser]\nsingleThreadedLogs=x.log,y.log\n");
                using (System.Configuration.IniFile ini = new System.Configuration.IniFile(file))
                {
                    // Keys are addressed as "section/key". A value is split on commas, with spaces
                    // kept, so "ENTER " keeps its trailing space. The ";" line is ignored.
                    Assert.Equal(new string[] { "Prefix", "ENTER ", "EXIT " }, ini.ReadStrings("FreeStyleParser.Rules/enter"));
                    // " fix = " is trimmed to the key "fix", and keys keep their file order.
                    Assert.Equal(new string[] { "enter", "fix" }, ini.ReadSection("FreeStyleParser.Rules").AllKeys);
                    Assert.Equal("x.log,y.log", ini.ReadString("FreeStyleParser/singleThreadedLogs", null));
                    // A missing key returns the default passed in.
                    Assert.Equal("none", ini.ReadString("FreeStyleParser/missing", "none"));
                    // A missing key or section gives an empty result rather than null.
                    Assert.Empty(ini.ReadStrings("Missing/key"));
                    Assert.Empty(ini.ReadSection("Missing"));
                }
                // A missing file can still be opened, and every read returns its default.
                Assert.Null(new System.Configuration.IniFile(folder["none.ini"]).ReadString("a/b", null));
            }
        }

        [Fact]
        public void CsvQuotesSeparatorsQuotesAndLineBreaks()
        {
            using (TempFolder folder = new TempFolder())
            {
                DataTable table = new DataTable();
                table.Columns.Add("No", typeof(int));
                table.Columns.Add("Text", typeof(string));
                table.Rows.Add(1, "a,b");
                table.Rows.Add(2, "say \"hi\"\nbye");
                table.Rows.Add(3, null);
                Csv.SaveTable(table, folder["t.csv"]);
                // A field with a comma, quote or line break is quoted, and inner quotes are
                // doubled. null is written as an empty field. The file may begin with a byte order
                // mark, which is trimmed here.
                Assert.Equal("No,Text\n1,\"a,b\"\n2,\"say \"\"hi\"\"\nbye\"\n3,\n", File.ReadAllText(folder["t.csv"]).TrimStart('\uFEFF').Replace("\r", ""));

                using (IDataReader reader = Csv.CreateReader(folder["t.csv"], table.Columns))
                {
                    Assert.True(reader.Read());
                    // The reader converts each field to the type of its column, so "1" comes back
                    // as int 1.
                    Assert.Equal(1, reader.GetValue(0));
                    Assert.Equal("a,b", reader.GetValue(1));
                    Assert.True(reader.Read());
                    Assert.Equal("say \"hi\"\nbye", reader.GetValue(1));
                    Assert.True(reader.Read());
                    // The empty field written for null reads back as DBNull.
                    Assert.True(reader.IsDBNull(1));
                }

                // A tab-separated text loads too. Quotes around "c:\a b.dll" are removed, and
                // "0x1000" stays a string.
                DataTable tabbed = Csv.LoadTable(new StringReader("Path\tBase\n\"c:\\a b.dll\"\t0x1000\n"));
                Assert.Equal("c:\\a b.dll", tabbed.Rows[0]["Path"]);
                Assert.Equal("0x1000", tabbed.Rows[0]["Base"]);
            }
        }

        [Fact]
        public void XlsReplacesItsSheetAndKeepsTheOthers()
        {
            using (TempFolder folder = new TempFolder())
            {
                string file = folder["x.xls"];
                // SaveTable writes into an existing workbook, so the template is copied first.
                Configuration.CopyTemplate("JavaUtilsXRef.xls", file);
                DataTable table = new DataTable("Links");
                table.Columns.Add("Id", typeof(string));
                table.Columns.Add("Weight", typeof(int));
                table.Rows.Add("a", 2);
                Xls.SaveTable(table, file);
                table.Rows[0]["Id"] = "b";
                // The second save replaces the "Links" sheet instead of appending, so one row with
                // "b" is left.
                Xls.SaveTable(table, file);

                DataTable back = Xls.LoadTable(file, "Links");
                Assert.Single(back.Rows);
                Assert.Equal("b", back.Rows[0]["Id"]);
                // Values read back as strings, so the int 2 returns as "2".
                Assert.Equal("2", back.Rows[0]["Weight"]);
                Assert.Empty(Xls.LoadTable(file, "Components").Columns);
                // A sheet name not in the workbook gives a table with no rows rather than an
                // error.
                Assert.Empty(Xls.LoadTable(file, "Nothing").Rows);
            }
        }

        [Fact]
        public void UnbalancedExitClosesTheAbandonedCallWithAThrow()
        {
            Log log = new Log();
            ThreadFlows flows = new ThreadFlows(log);
            ThreadFlow main = flows["Thread-Main"];
            main.Add(1, "1", ">", "void a.A.f()", "", true);
            main.Add(2, "2", ">", "void a.A.g()", "", true);
            // Exiting f while g is still open abandons g. The log then holds: 0 >f, 1 >g, 2 "throw
            // Exception", 3 <g at level 1, 4 <f at level 0.
            main.Add(3, "3", "<", "void a.A.f()", "", true);

            Assert.Equal(5, log.Count);
            Assert.Equal("throw Exception", log[2].Value);
            Assert.Equal(LogEntry.Kind.Exit, log[3].Flag);
            Assert.Equal("void a.A.g()", log[3].Value);
            Assert.Equal(1, log[3].Level);
            Assert.Equal(0, log[4].Level);
            Assert.Equal(0, log.FindPairFor(4));
            // An exit of a method that was never entered throws InvalidOperationException.
            Assert.Throws<System.InvalidOperationException>(() => main.Add(4, "4", "<", "void a.A.h()", "", true));

            // Another thread's open call and pending argument keep their entry across the insert.
            ThreadFlow other = flows["Thread-1"];
            main.Add(5, "5", ">", "void a.A.f()", "", true);
            main.Add(6, "6", ">", "void a.A.g()", "", true);
            other.Add(7, "7", ">", "void a.B.h(int)", "", true);
            other.SetArgumentValue(0, "9");
            // The repair entries for g (throw, then <g) go in right after g's enter at 6, at 7 and
            // 8. Other's enter for h moves from 7 to 9, and main's <f is at 10.
            main.Add(8, "8", "<", "void a.A.f()", "", true);
            other.Add(9, "9", "<", "void a.B.h(int)", "", true);
            Assert.Equal("void a.B.h(int)", log[9].Value);
            // The pending argument "9" still lands on h's entry at its new index 9.
            Assert.Equal("(9)", log[9].Arguments);
            // h's exit at 11 pairs with the moved enter at 9.
            Assert.Equal(9, log.FindPairFor(11));
            Assert.Equal(-1, flows.IndexOf("JThread9"));
            // Asking twice for an unknown name gives -1 both times, so a lookup does not add a
            // flow.
            Assert.Equal(-1, flows.IndexOf("JThread9"));
        }

        [Fact]
        public void NegativeCutLimitKeepsTheBracketsEdge()
        {
            string reminder;
            // For a Prefix, −2 cuts the two characters next to the method text: "ENTER" keeps
            // "ENT".
            Assert.True(new BracketMatch(BracketPosition.Prefix, "ENTER", "EXIT", -2).Match("ENTER f()", "ENTER", out reminder));
            Assert.Equal("ENT f()", reminder);
            // For a Suffix, the two characters facing the text are at the code's start: "ENTER"
            // keeps "TER".
            Assert.True(new BracketMatch(BracketPosition.Suffix, "ENTER", "EXIT", -2).Match("f() ENTER", "ENTER", out reminder));
            Assert.Equal("f() TER", reminder);
        }

        [Fact]
        public void ClassFilterExcludesBeforeIncludes()
        {
            // Entries are split on ";" and ",". "+" or no sign includes and "-" excludes.
            ClassFilter filter = new ClassFilter("demo.*;-demo.Internal,+other");
            Assert.True(filter.Accepts("demo.Main"));
            Assert.True(filter.Accepts("other.X"));
            Assert.False(filter.Accepts("demo.Internal"));
            // Exclusion wins over the "demo.*" include and works as a name prefix, so
            // demo.InternalHelper is rejected too.
            Assert.False(filter.Accepts("demo.InternalHelper"));
            // A class that matches no include is rejected.
            Assert.False(filter.Accepts("third.Y"));
            // A filter with no entries accepts every class.
            Assert.True(new ClassFilter().Accepts("any.Thing"));
            Assert.True(filter.Accepts("demo.Main", "run"));
        }

        [Fact]
        public void TraceFilterDecidesOnYesNoAndMaybe()
        {
            CrossReference xref = new CrossReference(true);
            XRefNode caller = xref.Add("a.A", "f", "void ()", XRefNode.ItemKinds.Method, XRefNode.Locations.Internal);
            XRefNode target = xref.Add("a.B", "g", "void ()", XRefNode.ItemKinds.Method, XRefNode.Locations.Internal);
            XRefNode other = xref.Add("a.B", "h", "void ()", XRefNode.ItemKinds.Method, XRefNode.Locations.Internal);
            XRefLink link = xref.LinkMethods(caller, target);

            Filter filter = new Filter();
            // Before a Dictionary is set, every call is accepted and headers are used.
            Assert.True(filter.AcceptsCallTo(target));
            Assert.True(filter.UseHeader(target));
            filter.Dictionary = xref;
            filter.SetCaller(caller);

            Assert.True(filter.AcceptsCallTo(target));
            // other has no link from the caller and is still accepted.
            Assert.True(filter.AcceptsCallTo(other));
            Assert.True(filter.AcceptsCallTo("void a.B.g()"));
            // The class's Contains link into the method has no status yet, which counts as No.
            Assert.False(filter.UseHeader(target));
            foreach (XRefLink item in xref.Links)
                item.Trace = TraceStatus.Maybe;
            // With every link set to Maybe, the header is used for the Maybe target.
            Assert.True(filter.UseHeader(target));

            target.Trace = TraceStatus.No;
            // A target node set to No rejects the call and the header.
            Assert.False(filter.AcceptsCallTo(target));
            Assert.False(filter.UseHeader(target));
            target.Trace = TraceStatus.Yes;
            // A Yes node enables the header while its links are Maybe.
            Assert.True(filter.UseHeader(target));
            target.Trace = TraceStatus.Maybe;
            link.Trace = TraceStatus.No;
            // A No on the caller's link rejects the call even though the node is Maybe.
            Assert.False(filter.AcceptsCallTo(target));
            Assert.False(filter.UseHeader(target));
            link.Trace = TraceStatus.Yes;
            target.Trace = TraceStatus.No;
            // A Yes link accepts the call despite the target's No, but the header stays off.
            Assert.True(filter.AcceptsCallTo(target));
            // null gives no header.
            Assert.False(filter.UseHeader(null));
        }
    }
}

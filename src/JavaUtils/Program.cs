using System;
using System.Collections.Generic;
using System.IO;
using JavaUtils.Assembler;
using JavaUtils.Symbian;
using JavaUtils.Trace;

namespace JavaUtils
{
    /// <summary>
    /// The command line: creates the real classes and runs them. An error prints its message and
    /// exits 1; wrong arguments print the usage and exit 2.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Printed after any usage error message; it shows each command's arguments, with square
        /// brackets marking the optional ones.
        /// </summary>
        private const string Usage =
            "JavaUtils preverify <archive> [<classpath>] [<class masks>]\n" +
            "JavaUtils xref <archive> <output.xls> [<class masks>]\n" +
            "JavaUtils trace <archive> [-external] [-internal] [-sync] [-values] [-filter <filter.xls>] [-words <word list>]\n" +
            "JavaUtils decode <log> <output> [-filter] [-collapse] [-exclude <p1;p2>] [-words <word list>] [-map <module list>]\n" +
            "    output format by extension: csv, xls, mdb, log or compare\n" +
            "JavaUtils decompile <class file> [asm|jad]\n" +
            "JavaUtils compile <source file> <class file> [asm]\n" +
            "JavaUtils sis <installation file>\n" +
            "An archive is a .jar, .zip, .jad, a folder or a .class file; class masks: \"a.b*;-a.b.Internal\".";

        /// <summary>
        /// Being private, it can only be thrown by this class's argument checks; Main catches it
        /// before the general Exception handler, which would otherwise take it too.
        /// </summary>
        private class UsageException : Exception
        {
            public UsageException(string message) : base(message) { }
        }

        public static int Main(string[] args)
        {
            try
            {
                Run(args);
                return 0;
            }
            catch (UsageException e)
            {
                // An empty message, as from a missing argument or no arguments at all, prints only
                // the usage.
                if (!string.IsNullOrEmpty(e.Message))
                    Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }
            catch (Exception e)
            {
                // Progress is closed on failure because a command such as xref may have opened it
                // without reaching its own close.
                Progress.Close();
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static string Argument(string[] args, int index)
        {
            if (index >= args.Length)
                throw new UsageException("");
            return args[index];
        }

        private static string Optional(string[] args, int index)
        {
            // Absent optional arguments come back as null, which Filter and Compiler treat as the
            // default.
            return index < args.Length ? args[index] : null;
        }

        /// <summary>
        /// Reads the -switches after the fixed arguments; a switch in valued takes the next word.
        /// </summary>
        private static Dictionary<string, string> Switches(string[] args, int start, string flags, string valued)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            for (int i = start; i < args.Length; i++)
            {
                string name = args[i];
                // Wrapping both lists and the name in commas matches whole names only: "-sync" is
                // found in ",-external,-sync," but "-sy" is not. A valued switch given as the last
                // word has no value, so it falls through to the flag test and, unless it is also a
                // flag, is reported as unknown. A repeated switch keeps its last value.
                if (("," + valued + ",").Contains("," + name + ",") && i + 1 < args.Length)
                    result[name] = args[++i];
                else if (("," + flags + ",").Contains("," + name + ","))
                    result[name] = "";
                else
                    throw new UsageException("Unknown option " + name);
            }
            return result;
        }

        private static string Get(Dictionary<string, string> switches, string name, string defaultValue)
        {
            string value;
            return switches.TryGetValue(name, out value) ? value : defaultValue;
        }

        private static void CheckArchive(string archive)
        {
            if (!Archive.IsValid(archive))
                throw new Exception("Not an archive: " + archive);
        }

        private static ClassFilter Filter(string masks)
        {
            return string.IsNullOrEmpty(masks) ? new ClassFilter() : new ClassFilter(masks);
        }

        private static Compilers CreateCompilers()
        {
            Compilers compilers = new Compilers();
            compilers.Add("asm", new Java.Assembler.ASM.Compiler(), ".xml");
            compilers.Add("jad", new Java.Assembler.Jad.Compiler(), ".jad");
            return compilers;
        }

        private static CompilerInfo Compiler(string name)
        {
            // A missing name selects "asm"; a name the lookup does not know yields null and is
            // reported as a usage error.
            CompilerInfo compiler = CreateCompilers()[name == null ? "asm" : name];
            if (compiler == null)
                throw new UsageException("Unknown compiler " + name);
            return compiler;
        }

        private static void Run(string[] args)
        {
            if (args.Length == 0)
                throw new UsageException("");
            switch (args[0])
            {
                case "preverify":
                    CheckArchive(Argument(args, 1));
                    // preverify takes its optional class path as the second argument and its class
                    // masks as the third; args[1] is safe here because Argument has already
                    // checked it.
                    Commands.Preverify(args[1], Filter(Optional(args, 3)), Optional(args, 2));
                    break;

                case "xref":
                    Xref(Argument(args, 1), Argument(args, 2), Optional(args, 3));
                    break;

                case "trace":
                    {
                        CheckArchive(Argument(args, 1));
                        Dictionary<string, string> switches = Switches(args, 2, "-external,-internal,-sync,-values", "-filter,-words");
                        string filterFile = Get(switches, "-filter", null);
                        string words = Get(switches, "-words", null);
                        // The word-list flag passed here is true exactly when -words was given.
                        bool traced = Encoder.Trace(args[1], switches.ContainsKey("-external"), switches.ContainsKey("-internal"),
                            switches.ContainsKey("-sync"), switches.ContainsKey("-values"),
                            filterFile == null ? new Filter() : new Filter(filterFile), words != null, words);
                        if (!traced)
                            Console.WriteLine(args[1] + " is already traced");
                    }
                    break;

                case "decode":
                    {
                        string log = Argument(args, 1);
                        string output = Argument(args, 2);
                        Dictionary<string, string> switches = Switches(args, 3, "-filter,-collapse", "-exclude,-words,-map");
                        if (!Decoder.IsValid(log))
                            throw new Exception("Not a trace log: " + log);
                        string exclude = Get(switches, "-exclude", null);
                        // The format is the output's extension in lower case without its dot, so
                        // "out.XLS" gives "xls"; -words defaults to "words.csv" and -exclude
                        // splits on semicolons.
                        Decoder.LogToXls(Path.GetFullPath(log), output, null, Path.GetExtension(output).TrimStart('.').ToLower(),
                            switches.ContainsKey("-filter"), switches.ContainsKey("-collapse"),
                            exclude == null ? null : exclude.Split(';'),
                            Get(switches, "-words", "words.csv"), Get(switches, "-map", null));
                    }
                    break;

                case "decompile":
                    {
                        string classFile = Argument(args, 1);
                        CompilerInfo compiler = Compiler(Optional(args, 2));
                        string text = compiler.Engine.Decompile(Path.GetFullPath(classFile));
                        // The source text is written beside the class file, with its extension
                        // replaced by the compiler's default source extension.
                        File.WriteAllText(Path.ChangeExtension(classFile, compiler.DefaultSourceExtension), text);
                    }
                    break;

                case "compile":
                    {
                        string source = Argument(args, 1);
                        string classFile = Argument(args, 2);
                        Compiler(Optional(args, 3)).Engine.Compile(File.ReadAllText(source), Path.GetFullPath(classFile));
                    }
                    break;

                case "sis":
                    Sis(Argument(args, 1));
                    break;

                default:
                    throw new UsageException("Unknown command " + args[0]);
            }
        }

        private static void Xref(string archiveFile, string output, string masks)
        {
            CheckArchive(archiveFile);
            Progress.Open();
            using (Archive archive = new Archive(archiveFile, FileMode.Open, FileAccess.Read))
            {
                CrossReference list = Commands.CollectNames(archive, Filter(masks), true);
                Configuration.CopyTemplate("JavaUtilsXRef.xls", output);
                list.Save(output, true);

                // Dropping the extension gives a base for the graph files: "/w/out.xls" leads to
                // "/w/out-classes.graphml" and the other views beside it.
                string outputBase = Path.ChangeExtension(Path.GetFullPath(output), null);
                GraphDrillDown drillDown = new GraphDrillDown(outputBase + "-details", ".graphml");
                drillDown.Enabled = true;
                // All four views are saved with the same drill-down object, enabled just above.
                list.SaveAsGraph(outputBase + "-classes.graphml", XRefLink.LinkKinds.ClassToClassCall, drillDown);
                list.SaveAsGraph(outputBase + "-methods.graphml", XRefLink.LinkKinds.MethodToMethodCall, drillDown);
                list.SaveAsGraph(outputBase + "-packages.graphml", XRefLink.LinkKinds.PackageToPackageCall, drillDown);
                list.SaveAsGraph(outputBase + "-hierarchy.graphml", XRefLink.LinkKinds.Contains, drillDown);
            }
            Progress.Close();
        }

        private static void Sis(string fileName)
        {
            if (!InstallationFile.IsValid(fileName))
                throw new Exception("Not a Symbian installation file: " + fileName);
            using (InstallationFile sis = new InstallationFile(fileName))
            {
                foreach (string file in Directory.GetFiles(sis.Folder, "*", SearchOption.AllDirectories))
                {
                    // Files that end in ".pkg" are skipped only when they sit directly in the
                    // unpacked folder; any in subfolders are listed.
                    if (Path.GetDirectoryName(file) == sis.Folder && file.EndsWith(".pkg"))
                        continue;
                    // Each line holds the name the installation file gives this file, a tab, and
                    // its size in bytes.
                    Console.WriteLine(sis.TemporaryNameToCompressedName(file) + "\t" + new FileInfo(file).Length);
                }
            }
        }
    }
}

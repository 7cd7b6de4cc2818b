/*
 * Provides the Java side of the tests. Run starts a JDK tool or the program under test in a given
 * folder and returns its standard output. Compile writes Java sources into a TempFolder, builds
 * them with javac and can pack a jar. The three constant sources form one small package: Hello
 * implements Greeter and calls Helper, so they are compiled together.
 */
using System.Diagnostics;
using System.IO;

namespace JavaUtils.Tests
{
    /// <summary>
    /// Compiles small Java programs with the JDK for the archive jobs, and runs them.
    /// </summary>
    public static class JavaProgram
    {
        /// <summary>
        /// Throws when the process exits with a nonzero code, putting the command line and both
        /// output streams in the message. Otherwise it returns only standard output.
        /// </summary>
        public static string Run(string fileName, string arguments, string workingFolder)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.WorkingDirectory = workingFolder;
            using (Process process = Process.Start(info))
            {
                // Standard error is read asynchronously while standard output is read to its end.
                // Reading both pipes one after the other could block if the child fills the unread
                // pipe.
                System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                // WaitForExit comes after the output is drained, so ExitCode is valid on the next
                // line.
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new System.Exception(fileName + " " + arguments + "\n" + output + error.Result);
                return output;
            }
        }

        /// <summary>
        /// Writes each "path=source" pair under src/, compiles into classes/ and, when jar is
        /// given, packs the classes into it.
        /// </summary>
        public static string Compile(TempFolder folder, string jar, params string[] sources)
        {
            string classes = folder["classes"];
            Directory.CreateDirectory(classes);
            string files = "";
            // sources holds pairs of relative path and text. An odd count makes sources[i + 1]
            // throw IndexOutOfRangeException.
            for (int i = 0; i < sources.Length; i += 2)
            {
                string path = folder["src/" + sources[i]];
                // Package subfolders such as src/demo must exist before the file can be written.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, sources[i + 1]);
                files += " \"" + path + "\"";
            }
            // Each path is quoted so that spaces in the temp folder survive. "--release 8" targets
            // the Java 8 class format, and the working folder is the temp folder root.
            Run("javac", "--release 8 -nowarn -d \"" + classes + "\"" + files, folder.Path);
            if (jar != null)
                Run("jar", "cf \"" + folder[jar] + "\" -C \"" + classes + "\" .", folder.Path);
            return classes;
        }

        /// <summary>
        /// Traced through main: count is 3, so d goes 1.5 → 3.0 (case 0) → 3.25 (case 1) → 2.25
        /// (default). add receives 0, 1000000000 and 2000000000, so total reaches 3000000000,
        /// beyond int range. The null call throws NullPointerException and prints "caught".
        /// Helper.twice(21) is 42.
        /// </summary>
        public const string Hello =
            "package demo;\n" +
            "public class Hello implements Greeter {\n" +
            "  static int count = 3;\n" +
            "  private long total;\n" +
            "  public String greet(String name) { return \"Hi\\t\" + name + \" \\u00e9\"; }\n" +
            "  synchronized long add(long v) { total += v; return total; }\n" +
            "  public static void main(String[] args) {\n" +
            "    Hello h = new Hello();\n" +
            "    double d = 1.5;\n" +
            "    for (int i = 0; i < count; i++) {\n" +
            "      switch (i) { case 0: d *= 2; break; case 1: d += 0.25; break; default: d -= 1; }\n" +
            "      h.add(i * 1000000000L);\n" +
            "    }\n" +
            "    try { Object o = null; o.hashCode(); } catch (NullPointerException e) { System.out.println(\"caught\"); }\n" +
            "    System.out.println(h.greet(\"Bob\") + \" \" + d + \" \" + h.total + \" \" + Helper.twice(21));\n" +
            "  }\n" +
            "}\n";
        /// <summary>
        /// Hello implements this interface and calls Helper, so the three sources are compiled
        /// together.
        /// </summary>
        public const string Greeter = "package demo;\npublic interface Greeter { String greet(String name); }\n";
        public const string Helper = "package demo;\npublic class Helper { public static int twice(int x) { return x * 2; } }\n";
    }
}

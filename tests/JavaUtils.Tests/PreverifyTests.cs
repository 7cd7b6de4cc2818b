/*
 * Checks Commands.Preverify on each kind of input it takes: a .jad that names its jar, a jar, a
 * lone class file and a class folder. It also checks that failures leave files as they were.
 * Java.Microedition.Archive is checked on its own for how a .jad leads to its jar file. Jars are
 * built with JavaProgram.Compile, and the results are checked with the JDK's javap and java.
 */
using System;
using System.IO;
using Xunit;

namespace JavaUtils.Tests
{
    /// <summary>
    /// Preverifying a MIDlet suite through its .jad and a lone class file, and how a .jad names its jar.
    /// </summary>
    public class PreverifyTests
    {
        [Fact]
        public void PreverifyThroughJadAddsStackMapsAndRecordsTheJarSize()
        {
            using (TempFolder folder = new TempFolder())
            {
                JavaProgram.Compile(folder, "app.jar", "demo/Hello.java", JavaProgram.Hello,
                    "demo/Greeter.java", JavaProgram.Greeter, "demo/Helper.java", JavaProgram.Helper);
                // The Jar-Size of 1 is wrong on purpose, so the test can see Preverify rewrite it.
                string jad = folder.Write("app.jad", "MIDlet-Name: Demo\nMIDlet-Jar-URL: http://host/dl/app.jar\nMIDlet-Jar-Size: 1\nMIDlet-1: Demo, , demo.Hello\n");
                // "-demo.Greeter" excludes Greeter, so it must come out unchanged while the other
                // classes are preverified.
                Commands.Preverify(jad, new Assembler.ClassFilter("-demo.Greeter"), null);

                // Only the Jar-Size line changes. It now holds the byte length of the rewritten
                // jar, and every other line is kept in order.
                Assert.Equal("MIDlet-Name: Demo\nMIDlet-Jar-URL: http://host/dl/app.jar\nMIDlet-Jar-Size: " + new FileInfo(folder["app.jar"]).Length + "\nMIDlet-1: Demo, , demo.Hello\n",
                    File.ReadAllText(jad).Replace("\r", ""));
                JavaProgram.Run("jar", "xf app.jar", folder.Path);
                Assert.Contains("StackMap:", JavaProgram.Run("javap", "-v demo/Hello.class", folder.Path));
                // The excluded class is byte-identical to javac's output.
                Assert.Equal(File.ReadAllBytes(folder["classes/demo/Greeter.class"]), File.ReadAllBytes(folder["demo/Greeter.class"]));

                // A lone class file does not sit under its package path.
                File.Copy(folder["classes/demo/Hello.class"], folder["lone.class"]);
                // The file is preverified in place. The check below reads the same path.
                Commands.Preverify(folder["lone.class"]);
                Assert.Contains("StackMap:", JavaProgram.Run("javap", "-v lone.class", folder.Path));
            }
        }

        [Fact]
        public void MissingArchiveFailsAndLeavesNothingBehind()
        {
            using (TempFolder folder = new TempFolder())
            {
                // The failure is some IOException type, and the folder stays empty, so nothing
                // temporary is left behind.
                Assert.ThrowsAny<IOException>(() => Commands.Preverify(folder["none.jar"]));
                Assert.Empty(Directory.GetFileSystemEntries(folder.Path));
            }
        }

        [Fact]
        public void FailingClassLeavesTheArchiveAsItWas()
        {
            using (TempFolder folder = new TempFolder())
            {
                string classes = JavaProgram.Compile(folder, "app.jar", "demo/Helper.java", JavaProgram.Helper);
                byte[] before = File.ReadAllBytes(folder["app.jar"]);
                // A library path that does not exist makes the run fail. The jar's bytes are then
                // compared to show it was not rewritten.
                Assert.ThrowsAny<Exception>(() => Commands.Preverify(folder["app.jar"], "/no/such/library.jar"));
                Assert.Equal(before, File.ReadAllBytes(folder["app.jar"]));

                // A file of the folder that another handle holds cannot be copied.
                using (FileStream held = new FileStream(Path.Combine(classes, "held.txt"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    Assert.ThrowsAny<Exception>(() => Commands.Preverify(classes));
                    // Forces a collection and waits for finalizers, so objects the failed call
                    // left behind are finalized while held is still open.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                // The failed run did not remove the file from the class folder.
                Assert.True(File.Exists(Path.Combine(classes, "held.txt")));
            }
        }

        [Fact]
        public void ClassWithALambdaIsNamedAndPreverified()
        {
            using (TempFolder folder = new TempFolder())
            {
                JavaProgram.Compile(folder, "app.jar", "demo/Lambda.java",
                    "package demo;\npublic class Lambda { public static void main(String[] a) { Runnable r = () -> System.out.println(\"run\"); r.run(); } }\n");
                Commands.Preverify(folder["app.jar"]);
                // The preverified jar still loads and runs the lambda class, printing "run".
                Assert.Equal("run\n", JavaProgram.Run("java", "-cp app.jar demo.Lambda", folder.Path));
            }
        }

        [Fact]
        public void JadNamesItsJarByFileNameOrFallsBackToItsOwnName()
        {
            using (TempFolder folder = new TempFolder())
            {
                JavaProgram.Compile(folder, "real.jar", "demo/Helper.java", JavaProgram.Helper);
                File.Copy(folder["real.jar"], folder["suite.jar"]);
                folder.Write("a.jad", "MIDlet-Jar-URL: http://host/x/y/real.jar\n");
                folder.Write("suite.jad", "MIDlet-Jar-URL: gone.jar\n");
                folder.Write("b.jad", "MIDlet-Name: b\n");
                using (Java.Microedition.Archive a = new Java.Microedition.Archive(folder["a.jad"], FileMode.Open, FileAccess.Read))
                    Assert.Equal(folder["real.jar"], a.Name);
                using (Java.Microedition.Archive suite = new Java.Microedition.Archive(folder["suite.jad"], FileMode.Open, FileAccess.Read))
                    Assert.Equal(folder["suite.jar"], suite.Name);
                // A .jad without a Jar-URL is not valid, and neither is a missing file.
                Assert.False(Java.Microedition.Archive.IsValid(folder["b.jad"]));
                Assert.False(Java.Microedition.Archive.IsValid(folder["none.jad"]));
            }
        }
    }
}

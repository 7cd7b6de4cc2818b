/*
 * Checks how Jad's ClassFile splits Java source text into a class header (Descriptor) and method
 * texts looked up by full descriptor, in the form "return package.Class.name(parameters)". The
 * first test compiles real classes and feeds each one's source text from Compiler to a ClassFile.
 * The second test parses hand-written text. In both, AddDataType must be called before lookups: it
 * maps the full type names used in descriptors to the short names that appear in the source.
 */
using System.IO;
using Xunit;

namespace JavaUtils.Tests
{
    /// <summary>
    /// Decompiling to Java source through JAD's stand-in, and reading methods by descriptor.
    /// </summary>
    public class JadTests
    {
        [Fact]
        public void DecompiledSourceGivesMethodsByDescriptor()
        {
            using (TempFolder folder = new TempFolder())
            {
                // Passing null for the jar leaves only the classes folder. Box adds a constructor
                // with a throws clause, so its descriptor key can be checked apart from the
                // clause.
                string classes = JavaProgram.Compile(folder, null, "demo/Hello.java", JavaProgram.Hello, "demo/Greeter.java", JavaProgram.Greeter, "demo/Helper.java", JavaProgram.Helper,
                    "demo/Box.java", "package demo;\npublic class Box { int v; public Box(int v, String name) throws Exception { this.v = v; } }\n");
                Java.Assembler.Jad.Compiler compiler = new Java.Assembler.Jad.Compiler();

                Java.Assembler.Jad.ClassFile hello = new Java.Assembler.Jad.ClassFile(compiler.Decompile(Path.Combine(classes, "demo", "Hello.class")));
                // Without this mapping, "java.lang.String" in a descriptor would not match the
                // plain "String" written in the source text.
                hello.AddDataType("java.lang.String", "String");
                Assert.StartsWith("public class Hello implements Greeter", hello.Descriptor);
                // Method text begins at the declaration and, as the EndsWith check shows, runs
                // through the closing brace and its line end.
                string main = hello.Methods["void demo.Hello.main(java.lang.String[])"];
                Assert.StartsWith("public static void main(String[] ", main);
                Assert.Contains("System.out.println(\"caught\");", main);
                Assert.EndsWith("}" + System.Environment.NewLine, main);
                Assert.Contains("total += ", hello.Methods["long demo.Hello.add(long)"]);
                // An unknown descriptor gives null rather than throwing.
                Assert.Null(hello.Methods["void demo.Hello.missing()"]);

                Java.Assembler.Jad.ClassFile box = new Java.Assembler.Jad.ClassFile(compiler.Decompile(Path.Combine(classes, "demo", "Box.class")));
                box.AddDataType("java.lang.String", "String");
                // Constructors are keyed as "<init>" with a void return. The throws clause plays
                // no part in the key.
                Assert.Contains("this.v = ", box.Methods["void demo.Box.<init>(int, java.lang.String)"]);

                Java.Assembler.Jad.ClassFile greeter = new Java.Assembler.Jad.ClassFile(compiler.Decompile(Path.Combine(classes, "demo", "Greeter.class")));
                greeter.AddDataType("java.lang.String", "String");
                // The interface method has no body, yet it is still keyed and its text starts at
                // its declaration.
                Assert.StartsWith("String greet(String ", greeter.Methods["java.lang.String demo.Greeter.greet(java.lang.String)"]);
            }
        }

        [Fact]
        public void ParserKeysStaticInitializersArrayNamesAndAlternativeTypes()
        {
            string text =
                "// header\n" +
                "package a.b;\n" +
                "\n" +
                "public class C extends D\n" +
                "{\n" +
                "    static int n[];\n" +
                "\n" +
                "    public static int sum(int x[], List y)\n" +
                "        throws Exception\n" +
                "    {\n" +
                "        return 0;\n" +
                "    }\n" +
                "\n" +
                "    public abstract void put(List key, List value);\n" +
                "\n" +
                "    static\n" +
                "    {\n" +
                "        n = new int[2];\n" +
                "    }\n" +
                "}\n";
            // Line ends are switched to the platform's NewLine because the first test's assertions
            // expect method text ending in NewLine.
            Java.Assembler.Jad.ClassFile file = new Java.Assembler.Jad.ClassFile(text.Replace("\n", System.Environment.NewLine));
            file.AddDataType("java.util.List", "List");
            // Two full names mapped to the same short name both resolve to it, so "List" in the
            // source matches either java.util.List or java.util.ArrayList in a descriptor.
            file.AddDataType("java.util.ArrayList", "List");
            // The header comment and package line are not part of Descriptor, which begins at the
            // class declaration.
            Assert.StartsWith("public class C extends D", file.Descriptor);
            // The anonymous "static" block is keyed as "<clinit>" with a void return and no
            // parameters.
            Assert.Contains("n = new int[2];", file.Methods["void a.b.C.<clinit>()"]);
            // "int x[]" is keyed as "int[]", the same as "int[] x" would be.
            string sum = file.Methods["int a.b.C.sum(int[], java.util.List)"];
            Assert.Contains("throws Exception", sum);
            // Assert.Same shows that both mapped spellings return the same stored string, not a
            // copy.
            Assert.Same(sum, file.Methods["int a.b.C.sum(int[], java.util.ArrayList)"]);
            // An abstract method that ends in ";" with no body is keyed too. Each List parameter
            // may independently use either mapped name.
            Assert.NotNull(file.Methods["void a.b.C.put(java.util.ArrayList, java.util.List)"]);
            // The array brackets after the name are part of the type, so "int" without "[]" finds
            // nothing.
            Assert.Null(file.Methods["int a.b.C.sum(int, java.util.List)"]);
        }
    }
}

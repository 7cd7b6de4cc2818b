/*
 * Checks the round trip between class files and ASM-style XML text, the renaming and descriptor
 * conversions done on that XML, and the cross-reference tables written for a jar. Three tests
 * build real Java sources in a TempFolder through JavaProgram and run them with the java command,
 * comparing printed output. The other tests work on XML strings alone.
 */
using System.Data;
using System.IO;
using System.Xml;
using Java.Assembler;
using JavaUtils.Assembler;
using Xunit;

namespace JavaUtils.Tests
{
    /// <summary>
    /// Decompile and assemble through the ASM XML form, and the cross-reference of an archive.
    /// </summary>
    public class AsmTests
    {
        [Fact]
        public void DecompiledClassCompilesBackAndRunsWithAnEditedConstant()
        {
            using (TempFolder folder = new TempFolder())
            {
                // With no archive name, the classes stay loose under the returned folder, which
                // the "-cp classes" argument below reaches relative to folder.Path.
                string classes = JavaProgram.Compile(folder, null, "demo/Hello.java", JavaProgram.Hello,
                    "demo/Greeter.java", JavaProgram.Greeter, "demo/Helper.java", JavaProgram.Helper);
                // Output of the untouched program, the baseline for the unedited round trip.
                string before = JavaProgram.Run("java", "-cp classes demo.Hello", folder.Path);
                string classFile = Path.Combine(classes, "demo", "Hello.class");

                Java.Assembler.ASM.Compiler compiler = new Java.Assembler.ASM.Compiler();
                string xml = compiler.Decompile(classFile);
                Assert.Contains("desc=\"long (long)\"", xml);
                Assert.Contains("<LDC cst=\"Hi\\t\" desc=\"java.lang.String\"/>", xml);
                Assert.Contains("\\u00e9", xml);

                // Writing the unedited XML back over the same class file must leave the printed
                // output identical.
                compiler.Compile(xml, classFile);
                Assert.Equal(before, JavaProgram.Run("java", "-cp classes demo.Hello", folder.Path));
                // The baseline covers each constant kind: a string with a tab, é, a double,
                // 3000000000 (above the int maximum of 2147483647, so a long) and an int.
                Assert.Contains("Hi\tBob \u00e9 2.25 3000000000 42", before);

                // Changing only the string of one LDC changes the greeting, so the XML is an
                // editable form of the class.
                compiler.Compile(xml.Replace("cst=\"Hi\\t\"", "cst=\"Yo\\t\""), classFile);
                Assert.Contains("Yo\tBob", JavaProgram.Run("java", "-cp classes demo.Hello", folder.Path));
            }
        }

        [Fact]
        public void RenamedClassRuns()
        {
            using (TempFolder folder = new TempFolder())
            {
                // Main prints its own class name followed by Helper.twice(2), so the trailing "4"
                // comes from the unrenamed Helper.
                string classes = JavaProgram.Compile(folder, null, "demo/Helper.java", JavaProgram.Helper,
                    "demo/Main.java", "package demo;\npublic class Main { public static void main(String[] a) { System.out.println(new Main().getClass().getName() + Helper.twice(2)); } }\n");
                Java.Assembler.ASM.Compiler compiler = new Java.Assembler.ASM.Compiler();
                Java.Assembler.ASM.ClassFile code = new Java.Assembler.ASM.ClassFile(compiler.Decompile(Path.Combine(classes, "demo", "Main.class")));
                // The renamed code is written to Renamed.class because the JVM finds demo.Renamed
                // by that path; getClass().getName() then prints the new name.
                code.RenameClass("demo.Main", "demo.Renamed");
                compiler.Compile(code.ToString(), Path.Combine(classes, "demo", "Renamed.class"));
                Assert.Equal("demo.Renamed4\n", JavaProgram.Run("java", "-cp classes demo.Renamed", folder.Path));
            }
        }

        [Fact]
        public void XrefListsInternalAndExternalNamesAndLinksWithoutChangingTheJar()
        {
            using (TempFolder folder = new TempFolder())
            {
                JavaProgram.Compile(folder, "app.jar", "demo/Hello.java", JavaProgram.Hello,
                    "demo/Greeter.java", JavaProgram.Greeter, "demo/Helper.java", JavaProgram.Helper);
                // Kept so that reading through a FileAccess.Read Archive can be shown to leave the
                // jar byte for byte unchanged.
                byte[] jar = File.ReadAllBytes(folder["app.jar"]);
                string output = folder["out.xls"];
                using (Archive archive = new Archive(folder["app.jar"], FileMode.Open, FileAccess.Read))
                {
                    // The filter names demo.Helper with a leading '-'. The assertions below expect
                    // Helper's method as External while Hello's members are Internal.
                    CrossReference list = Commands.CollectNames(archive, new ClassFilter("-demo.Helper"), true);
                    // The template is copied to the output first, and Save writes its sheets into
                    // that copy.
                    Configuration.CopyTemplate("JavaUtilsXRef.xls", output);
                    list.Save(output, true);
                }
                Assert.Equal(jar, File.ReadAllBytes(folder["app.jar"]));

                // LoadTable stores every cell as a string, so the filters compare with quoted
                // values. For example, a numeric weight of 1 is read as "1" and matched by Weight
                // = '1'.
                DataTable components = Xls.LoadTable(output, "Components");
                Assert.Single(components.Select("Id = 'demo.Greeter' AND ItemKind = 'Interface' AND Location = 'Internal'"));
                Assert.Single(components.Select("Id = 'long demo.Hello.add(long)' AND Location = 'Internal' AND Trace = 'Maybe'"));
                Assert.Single(components.Select("Id = 'int demo.Hello.count' AND ItemKind = 'Field'"));
                Assert.Single(components.Select("Id = 'int demo.Helper.twice(int)' AND Location = 'External'"));
                Assert.Single(components.Select("Id = 'java.lang.NullPointerException' AND Location = 'External'"));
                Assert.Single(components.Select("Id = 'demo' AND ItemKind = 'Package'"));

                DataTable links = Xls.LoadTable(output, "Links");
                Assert.Single(links.Select("LinkKind = 'MethodToMethodCall' AND SourceId = 'void demo.Hello.main(java.lang.String[])' AND TargetId = 'long demo.Hello.add(long)' AND Weight = '1'"));
                // The expected target is a pseudo-method named <synchronized> on java.lang.Object,
                // listed as a call from add.
                Assert.Single(links.Select("LinkKind = 'MethodToMethodCall' AND SourceId = 'long demo.Hello.add(long)' AND TargetId = 'java.lang.Object java.lang.Object.<synchronized>(java.ByteCode, java.lang.Object[])'"));
                // Class and package links only need to exist here, not to be unique.
                Assert.NotEmpty(links.Select("LinkKind = 'ClassToClassCall' AND SourceId = 'demo.Hello' AND TargetId = 'java.lang.StringBuilder'"));
                Assert.NotEmpty(links.Select("LinkKind = 'PackageToPackageCall' AND SourceId = 'demo' AND TargetId = 'java.lang'"));
                Assert.NotEmpty(links.Select("LinkKind = 'Contains' AND SourceId = 'demo.Hello'"));
            }
        }

        /// <summary>
        /// The path is relative to Root, so the class element must be Root's child; only the first
        /// method's code is taken.
        /// </summary>
        private static XmlNode Code(Java.Assembler.ASM.ClassFile file)
        {
            return file.Root.SelectSingleNode("class/method/code");
        }

        [Fact]
        public void ShortConstantsDecodeToLdcAndEncodeBack()
        {
            // Input in class-file form: slashed names, (I)V, short constant opcodes, a Max element
            // and an empty interfaces list.
            Java.Assembler.ASM.ClassFile file = new Java.Assembler.ASM.ClassFile(
                "<class access=\"public\" name=\"a/B\" parent=\"java/lang/Object\" major=\"52\"><interfaces/><method access=\"static\" name=\"f\" desc=\"(I)V\"><exceptions/><code>" +
                "<ICONST_M1/><BIPUSH value=\"100\"/><SIPUSH value=\"1000\"/><DCONST_1/><ACONST_NULL/><LDC cst=\"70000\" desc=\"Ljava/lang/Integer;\"/>" +
                "<LDC cst=\"a\\u0009b\\\\c\\u00e9\" desc=\"Ljava/lang/String;\"/><RETURN/><Max maxStack=\"1\" maxLocals=\"1\"/></code></method></class>");
            // Decode is expected to turn each constant opcode into an LDC, convert descriptors to
            // Java form, and drop Max and the empty interfaces element.
            file.Decode();
            Assert.Equal("void (int)", file.Root.SelectSingleNode("class/method/@desc").Value);
            Assert.Equal("java.lang.Object", file.Root.SelectSingleNode("class/@parent").Value);
            Assert.Null(file.Root.SelectSingleNode("class/interfaces"));
            Assert.Null(Code(file).SelectSingleNode("Max"));
            XmlNodeList ldc = Code(file).SelectNodes("LDC");
            // Seven LDCs: one each from ICONST_M1, BIPUSH, SIPUSH, DCONST_1 and ACONST_NULL, plus
            // the two LDCs already there.
            Assert.Equal(7, ldc.Count);
            Assert.Equal("-1|100|1000|1.0|null|70000", string.Join("|", new string[] { ldc[0].Attributes["cst"].Value, ldc[1].Attributes["cst"].Value,
                ldc[2].Attributes["cst"].Value, ldc[3].Attributes["cst"].Value, ldc[4].Attributes["cst"].Value, ldc[5].Attributes["cst"].Value }));
            Assert.Equal("java.lang.Double", ldc[3].Attributes["desc"].Value);
            Assert.Equal("a\\tb\\\\c\\u00e9", ldc[6].Attributes["cst"].Value);

            // Encode must give each constant its original short opcode again, restore Max and
            // interfaces, and return descriptors to class-file form.
            file.Encode();
            XmlNode code = Code(file);
            Assert.Equal("ICONST_M1 BIPUSH SIPUSH DCONST_1 ACONST_NULL LDC LDC RETURN Max", string.Join(" ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<XmlNode>(code.ChildNodes), n => n.Name)));
            Assert.Equal("a\\u0009b\\\\c\\u00e9", code.ChildNodes[6].Attributes["cst"].Value);
            Assert.Equal("Ljava/lang/Integer;", code.ChildNodes[5].Attributes["desc"].Value);
            Assert.Equal("(I)V", file.Root.SelectSingleNode("class/method/@desc").Value);
            Assert.NotNull(file.Root.SelectSingleNode("class/interfaces"));
            // An unknown escape such as \q makes Encode throw FormatException.
            Assert.Throws<System.FormatException>(() => new Java.Assembler.ASM.ClassFile("<class name=\"a\"><x v=\"\\q\"/></class>").Encode());
        }

        [Fact]
        public void RenameClassReplacesWholeNamesOnly()
        {
            // a.AB shares a prefix with a.A; a.A[] and a.A$B add suffixes to it.
            Java.Assembler.ASM.ClassFile file = new Java.Assembler.ASM.ClassFile(
                "<class name=\"a.A\" parent=\"a.AB\"><method name=\"f\" desc=\"a.A (a.A[], a.A$B)\"><code><NEW desc=\"a.AB\"/><CHECKCAST desc=\"a.A\"/></code></method></class>");
            // Only whole names change: a.AB stays, while the array and $B suffixes follow the new
            // name.
            file.RenameClass("a.A", "b.C");
            Assert.Equal("b.C", file.Root.SelectSingleNode("class/@name").Value);
            Assert.Equal("a.AB", file.Root.SelectSingleNode("class/@parent").Value);
            Assert.Equal("b.C (b.C[], b.C$B)", file.Root.SelectSingleNode("class/method/@desc").Value);
            Assert.Equal("a.AB", file.Root.SelectSingleNode("class/method/code/NEW/@desc").Value);
            Assert.Equal("b.C", file.Root.SelectSingleNode("class/method/code/CHECKCAST/@desc").Value);
            // No "></" means empty elements are written self-closing.
            Assert.DoesNotContain("></", file.ToString());
            // ToString(true) writes each child of the wrapper on its own line, without the wrapper
            // element.
            string classes = new Java.Assembler.ASM.ClassFile("<classes><class name=\"a.A\"/><class name=\"a.B\"/></classes>").ToString(true);
            Assert.Equal("<class name=\"a.A\"/>\n<class name=\"a.B\"/>\n", classes.Replace("\r", ""));
        }

        [Fact]
        public void DescriptorsConvertBetweenClassFileAndJava()
        {
            Assert.Equal("int[][]", TypeDescriptor.Convert("[[I", DescriptorLanguage.ClassFile, DescriptorLanguage.Java));
            Assert.Equal("[Ljava/lang/String;", TypeDescriptor.Convert("java.lang.String[]", DescriptorLanguage.Java, DescriptorLanguage.ClassFile));
            // "II" holds two types, not one, so it is rejected.
            Assert.Throws<System.ArgumentException>(() => TypeDescriptor.Convert("II", DescriptorLanguage.ClassFile, DescriptorLanguage.Java));
            Assert.Equal("long (int, java.lang.String[], double)", Java.Assembler.MethodSignature.Convert("(I[Ljava/lang/String;D)J", DescriptorLanguage.ClassFile, DescriptorLanguage.Java));
            Assert.Equal("(JZ)V", Java.Assembler.MethodSignature.Convert("void (long, boolean)", DescriptorLanguage.Java, DescriptorLanguage.ClassFile));
            // A trailing ';' after the parameter list is rejected.
            Assert.Throws<System.ArgumentException>(() => Java.Assembler.MethodSignature.Convert("void (int);", DescriptorLanguage.Java, DescriptorLanguage.ClassFile));
            Assert.Equal("java/lang/String", ClassDescriptor.Convert("java.lang.String", DescriptorLanguage.Java, DescriptorLanguage.ClassFile));
            // Converting to the same language leaves an array descriptor such as "[I" as it is.
            Assert.Equal("[I", ClassDescriptor.Convert("[I", DescriptorLanguage.ClassFile, DescriptorLanguage.ClassFile));
            ClassDescriptor type = new ClassDescriptor("a/b/C", DescriptorLanguage.ClassFile);
            Assert.Equal("a.b", type.Package);
            Assert.Equal("C", type.Name);
            Java.Assembler.MethodDescriptor method = new Java.Assembler.MethodDescriptor("void a.B.f(int)", DescriptorLanguage.Java);
            // The class-file form is owner with slashes, '.', name, then the descriptor.
            Assert.Equal("a/B.f(I)V", method.ConvertTo(DescriptorLanguage.ClassFile));
            Assert.Equal("void a.B.f(int)", Java.Assembler.ASM.ClassFile.GetMethodDescriptor("a.B", "f", "void (int)"));
        }
    }
}

using System;
using System.IO;

namespace Java.Assembler.ASM
{
    public class Compiler : Java.Compiler
    {
        /// <summary>
        /// Option keys: "xslt" holds a stylesheet path handed to the processor, and "raw" skips
        /// Encode and Decode; its value is read with bool.Parse.
        /// </summary>
        public class OptionKeys
        {
            public const string Transformer = "xslt";
            public const string RawFormat = "raw";
        }

        private string AsmClassPath
        {
            get 
            { 
                return Configuration.GetFullPath(@"asm-all-3.1.jar"); 
            }
        }

        public override void Compile(string sourceCode, string classFileName, Options options)
        {
            // GetTempFileName creates an empty file with a unique name; deleting it and creating a
            // directory at that path yields a unique folder.
            string tempFolder = Path.GetTempFileName();
            File.Delete(tempFolder);
            Directory.CreateDirectory(tempFolder);
            
            try
            {
                using (TextWriter writer = new StreamWriter(Path.Combine(tempFolder, "classes.xml"), false, System.Text.Encoding.ASCII))
                {
                    var file = new Java.Assembler.ASM.ClassFile(sourceCode);
                    if (!GetBooleanOption(options, OptionKeys.RawFormat))
                        file.Encode();
                    writer.Write(file.ToString());
                }
                
                string inputFile = Path.Combine(tempFolder, "input.jar");
                Archive.Tools.Create(inputFile, tempFolder, new string[] { "classes.xml" });
                string outputFile = Path.Combine(tempFolder, "output.jar");
                string transformer = GetStringOption(options, OptionKeys.Transformer);

                // Double quotes are removed so the stylesheet path stays inside one quoted
                // argument.
                if (String.IsNullOrEmpty(transformer))
                    transformer = "";
                else
                    transformer = String.Format(" -xslt \"{0}\"", transformer.Replace("\"", ""));

                // The processor's output is kept so it can be appended to the error messages
                // below.
                string output = Process.Execute("org.objectweb.asm.xml.Processor",
                    String.Format("singlexml code -in \"{0}\" -out \"{1}\"{2}", inputFile, outputFile, transformer),
                    AsmClassPath);

                Archive archive;                
                try
                {
                    archive = new Archive(outputFile, FileMode.Open, FileAccess.Read);
                }
                catch (Exception e)
                {
                    // Failure to open output.jar is reported with the class file name, the
                    // original message and the processor output.
                    throw new Exception(Path.GetFileName(classFileName) + 
                        "\n" + e.Message + "\n" + output);
                }
                
                try
                {
                    string[] inputFiles = Directory.GetFiles(archive.Folder, 
                        "*.class", System.IO.SearchOption.AllDirectories);
                        
                    // Exactly one class file is expected; none, several or a zero-length file is
                    // treated as a failed compile.
                    if (inputFiles.Length != 1)
                        throw new Exception(Path.GetFileName(classFileName) + "\n" + output);
                
                    var fileInfo = new FileInfo(inputFiles[0]);
                    
                    if (fileInfo.Length == 0)
                        throw new Exception(Path.GetFileName(classFileName) + "\n" + output);
                        
                    // The target class file is overwritten if it exists.
                    File.Copy(inputFiles[0], classFileName, true);
                }
                finally
                {
                    archive.Dispose();
                }
            }
            finally
            {
                // Recursive delete removes the folder together with classes.xml and both jars.
                Directory.Delete(tempFolder, true);
            }
        }
        
        public override string Decompile(string classFileName, Options options)
        {
            
            // Both paths are unique temporary files created empty by GetTempFileName; they hold
            // the input jar and the processor's output.
            string tempClassPath = Path.GetTempFileName(); 
            string tempXmlPath = Path.GetTempFileName();            

            try
            {
                Archive.Tools.Create(tempClassPath, 
                    Path.GetDirectoryName(classFileName), 
                    new string[] { Path.GetFileName(classFileName) }); 

                Process.Execute("org.objectweb.asm.xml.Processor", 
                    String.Format("code singlexml -in \"{0}\" -out \"{1}\"", 
                    tempClassPath, tempXmlPath), AsmClassPath);

                // The processor's output is read as the classes.xml entry inside the output
                // archive.
                string xml = Archive.Tools.ExtractText(tempXmlPath, "classes.xml");
                var file = new Java.Assembler.ASM.ClassFile(xml);

                if (!GetBooleanOption(options, OptionKeys.RawFormat))
                    file.Decode();

                return file.ToString();
            }
            finally
            {
                // Both temporary files are deleted even when packing, the processor or parsing
                // throws.
                File.Delete(tempClassPath);
                File.Delete(tempXmlPath);
            }
        }
    }
}

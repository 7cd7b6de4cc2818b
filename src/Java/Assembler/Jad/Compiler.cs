/*
 * Runs an external command-line tool on a .class file and returns the source text it writes, with
 * any diagnostics it reports inserted as comments. The tool writes into a fresh temporary
 * directory that is always deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Java.Assembler.Jad
{
    public class Compiler : Java.Compiler
    {
        public Compiler() { }

        public override string Decompile(string classFileName, Options options)
        {
            // GetTempFileName creates a uniquely named empty file; deleting it and creating a
            // directory at that path yields a private output directory.
            string tempDirectory = Path.GetTempFileName();
            File.Delete(tempDirectory);
            Directory.CreateDirectory(tempDirectory);
            try
            {
                Process jad = new Process();
                jad.StartInfo.Arguments = string.Format("-f -ff -b -o -d \"{0}\" \"{1}\"", tempDirectory, classFileName);
                jad.StartInfo.FileName = Configuration.GetFullPath("jad.exe");
                jad.StartInfo.RedirectStandardError = true;
                jad.StartInfo.UseShellExecute = false;
                jad.StartInfo.CreateNoWindow = true;
                string errorOutput = ProcessHelper.RunWithErrorOutput(jad);
                string[] jadFiles = Directory.GetFiles(tempDirectory, "*.jad", SearchOption.AllDirectories);
            	// Exactly one .jad file, searched in all subdirectories, counts as success;
            	// otherwise the captured standard-error text becomes the exception message.
            	if (jadFiles.Length != 1) throw new Exception(errorOutput);
                using (TextReader reader = System.Text.FileStream.CreateReader(jadFiles[0]))
                {
                    List<string> errors = new List<string>();
                    foreach (string s in errorOutput.Replace("\r", "").Split('\n'))
                    {
                        if (!string.IsNullOrEmpty(s)) errors.Add(s);
                    }
                    // Blank lines are dropped, and a leading line starting with Parsing is not
                    // treated as an error.
                    if (errors.Count > 0 && errors[0].StartsWith("Parsing"))
                    {
                        errors.RemoveAt(0);
                    }
                    if (errors.Count == 0)
                    {
                        // Without errors the file text is returned unchanged.
                        return reader.ReadToEnd();
                    }
                    else
                    {
                        StringBuilder result = new StringBuilder();
                        bool firstLine = true;
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (firstLine)
                            {
                                // Leading // lines stay on top. Before the first other line an
                                // Errors block is inserted with each message prefixed by //, and
                                // later lines are copied as they are.
                                if (line.StartsWith("//"))
                                {
                                    result.AppendLine(line);
                                    
                                }
                                else
                                {
                                    result.AppendLine("//");
                                    result.AppendLine("// Errors:");

                                    foreach (string s in errors)
                                    {
                                        result.AppendLine("// " + s);
                                    }

                                    result.AppendLine(line);
                                    firstLine = false;
                                }
                            }
                            else
                            {
                                result.AppendLine(line);
                            }
                        }
                        return result.ToString();
                    }
                }
            }
            finally
            {
                // The recursive delete removes the output even when the tool run or the reading
                // fails.
                Directory.Delete(tempDirectory, true);
            }
        }
    }
}

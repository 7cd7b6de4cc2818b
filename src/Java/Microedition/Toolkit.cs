/*
 * Preverifies one class with a preverify tool found in the program's folder, writing into a
 * temporary output folder. It works out a class-path root from where the class file sits, runs the
 * tool, and then overwrites the class file with the tool's result. The temporary folders are
 * removed even when the tool fails.
 */
using System;
using System.IO;

namespace Java.Microedition
{
    public class Toolkit
    {
        /// <summary>
        /// Runs the toolkit's preverify.exe on one class of an unpacked archive, with the root of
        /// the class file ahead of classPath, and copies the preverified class over the class file.
        /// </summary>
        public static void Preverify(string archiveName, string className, string classFileName, string classPath)
        {
            string fileName = Path.GetFullPath(classFileName);
            string packageFileName = className.Replace('.', Path.DirectorySeparatorChar) + ".class";
            string root = Path.GetDirectoryName(fileName);
            string output = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string source = output + ".in";
            Directory.CreateDirectory(output);
            try
            {
                // When the file ends with its package path, the root climbs one level less than
                // the name has parts: class "a.b.C" at "/x/a/b/C.class" takes the root from
                // "/x/a/b" up two levels to "/x".
                if (fileName.EndsWith(Path.DirectorySeparatorChar + packageFileName))
                    for (int i = className.Split('.').Length; i > 1; i--)
                        root = Path.GetDirectoryName(root);
                else
                {
                    // A lone class file does not sit under its package path: preverify a copy that
                    // does, ahead of the archive's own root.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, packageFileName)));
                    File.Copy(fileName, Path.Combine(source, packageFileName));
                    // The copy's folder is listed first, so the tool finds this class there before
                    // it searches the file's own folder.
                    root = source + Path.PathSeparator + root;
                }
                if (!string.IsNullOrEmpty(classPath))
                    root += Path.PathSeparator + classPath;

                using (System.Diagnostics.Process preverify = new System.Diagnostics.Process())
                {
                    preverify.StartInfo.FileName = Configuration.GetFullPath("preverify.exe");
                    preverify.StartInfo.Arguments = string.Format("-classpath \"{0}\" -d \"{1}\" {2}", root, output, className);
                    preverify.StartInfo.RedirectStandardOutput = true;
                    preverify.StartInfo.RedirectStandardError = true;
                    preverify.StartInfo.UseShellExecute = false;
                    preverify.StartInfo.CreateNoWindow = true;
                    preverify.Start();
                    System.Threading.Tasks.Task<string> text = preverify.StandardOutput.ReadToEndAsync();
                    string errorText = preverify.StandardError.ReadToEnd();
                    preverify.WaitForExit();
                    string result = Path.Combine(output, packageFileName);
                    // Success is judged only by whether the tool wrote the class file; its printed
                    // text is kept for the exception message.
                    if (!File.Exists(result))
                        throw new Exception(archiveName + ": " + className + "\n" + text.Result + errorText);
                    File.Copy(result, classFileName, true);
                }
            }
            finally
            {
                Directory.Delete(output, true);
                // The source folder exists only when the lone-file branch ran.
                if (Directory.Exists(source))
                    Directory.Delete(source, true);
            }
        }
    }
}

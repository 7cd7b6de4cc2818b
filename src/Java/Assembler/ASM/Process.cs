/*
 * Runs a Java class in a child process and returns its console text, with standard error appended
 * after standard output.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace Java.Assembler.ASM
{
    public class Process
    {
        /// <summary>
        /// Runs "java -cp classPath className arguments" and returns what it printed.
        /// </summary>
        public static string Execute(string className, string arguments, string classPath)
        {
            using (System.Diagnostics.Process java = new System.Diagnostics.Process())
            {
                java.StartInfo.FileName = "java";
                java.StartInfo.Arguments = string.Format("-cp \"{0}\" {1} {2}", classPath, className, arguments);
                java.StartInfo.RedirectStandardOutput = true;
                java.StartInfo.RedirectStandardError = true;
                java.StartInfo.UseShellExecute = false;
                java.StartInfo.CreateNoWindow = true;
                java.Start();
                // Reading the error stream asynchronously while the output is read to its end
                // keeps either pipe from filling up and stalling the child process.
                Task<string> error = java.StandardError.ReadToEndAsync();
                string output = java.StandardOutput.ReadToEnd();
                java.WaitForExit();
                return output + error.Result;
            }
        }
    }
}

/*
 * Gives each test its own uniquely named folder under the system temp path and deletes it with its
 * contents on disposal. The assembly attribute turns off parallel tests, which SisTests'
 * temp-folder count needs.
 */
using System;
using System.IO;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JavaUtils.Tests
{
    /// <summary>
    /// A folder of its own for one test, removed afterwards.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// The field named Path hides the System.IO.Path class here, so class calls use the full
        /// name.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ju-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string this[string name]
        {
            get { return System.IO.Path.Combine(Path, name); }
        }

        public string Write(string name, string text)
        {
            File.WriteAllText(this[name], text);
            return this[name];
        }

        public void Dispose()
        {
            // Only an IOException is swallowed; other exceptions from the delete still reach the
            // test.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}

/*
 * Serves a zip archive's entries through the file-system interface: each open reopens the archive,
 * finds the named entry and returns its bytes copied into memory, ignoring mode, access and share.
 */
using System.IO;
using System.IO.Compression;

namespace Explorer.Engine
{
    /// <summary>
    /// The entries of a zip as the files of a drive: "a:\name" opens the entry "name". Entries are
    /// read only.
    /// </summary>
    public class ZipFileSystem : FileSystemBase
    {
        private char _drive;
        private string _zipFile;

        public ZipFileSystem(char drive, string zipFile)
        {
            _drive = drive;
            _zipFile = zipFile;
        }

        public override Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share)
        {
            // Zip entry names use forward slashes, so "A:\dir\x.class" becomes "dir/x.class" once
            // the drive prefix (matched case-insensitively) and leading slashes are removed.
            string name = path.Replace('\\', '/');
            if (name.Length >= 2 && char.ToLower(name[0]) == char.ToLower(_drive) && name[1] == ':')
                name = name.Substring(2);
            name = name.TrimStart('/');
            using (ZipArchive zip = new ZipArchive(File.OpenRead(_zipFile), ZipArchiveMode.Read))
            {
                ZipArchiveEntry entry = zip.GetEntry(name);
                if (entry == null)
                    throw new FileNotFoundException(name);
                // The copy lets the returned stream outlive the archive, which closes when this
                // block ends.
                MemoryStream result = new MemoryStream();
                using (Stream input = entry.Open())
                    input.CopyTo(result);
                result.Position = 0;
                return result;
            }
        }
    }
}

/*
 * Presents a folder, a single .class file or a zip/jar file as one archive whose members are
 * reached through the working folder of a handle. Open picks the handle from the path: a ZipFile
 * for .jar, .zip or any other file that ZipFile accepts, or a NullFile for folders and .class
 * files. A writable folder or .class file is mirrored: its files are copied into the handle's
 * folder on Open and copied back on Close. Dispose and the finalizer both end in Close, which
 * disposes the handle and drops it.
 */
using System;
using System.IO;
using System.IO.Compression;
using Java;

namespace Java
{
    public class Archive : ICompressedFile, IDisposable
    {
        /// <summary>
        /// Leaves the archive unopened with no handle, for derived classes whose own constructors
        /// call the overridden Open.
        /// </summary>
        protected Archive() { }

        public Archive(string archiveFile) // create if it doesn't exist
        {
            Open(archiveFile, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);
        }

        public Archive(string archiveFile, FileMode mode, FileAccess access)
        {
            Open(archiveFile, mode, access);
        }

        /// <summary>
        /// Every member operation is forwarded to this handle. It is null before Open, after a
        /// failed copy of a writable folder, and after Close.
        /// </summary>
        private ICompressedFile _handle;
        public string Folder { get { return _handle.Folder; } }

        public string CompressedNameToTemporaryName(string fileName)
        {
            return _handle.CompressedNameToTemporaryName(fileName);
        }

        public string TemporaryNameToCompressedName(string fileName)
        {
            return _handle.TemporaryNameToCompressedName(fileName);
        }

        public string CreateFile(string fileName)
        {
            return _handle.CreateFile(fileName);
        }

        /// <summary>
        /// Maps the mask to its path in the working folder and deletes the matching files in that
        /// one directory. Subfolders are not searched, so "a\*.class" removes only files directly
        /// in "a".
        /// </summary>
        public void DeleteFiles(string fileMask, bool removeEmptyFolders)
        {
            string folder = CompressedNameToTemporaryName(fileMask);
            string[] files = Directory.GetFiles(Path.GetDirectoryName(folder), Path.GetFileName(folder), SearchOption.TopDirectoryOnly);
            foreach (string s in files)
            {
                File.Delete(s);
            }
        }

        public void DeleteFiles(string fileMask)
        {
            DeleteFiles(fileMask, false);
        }

        private static void CopyFolder(string sourceFolder, string targetFolder, bool clearTarget)
        {
            CopyFolder(sourceFolder, targetFolder, clearTarget, "*.*");
        }

        /// <summary>
        /// Copies every file under sourceFolder that matches fileMask, at any depth, to the same
        /// relative place under targetFolder, overwriting existing files. With clearTarget set, the
        /// top-level files and folders of targetFolder are deleted first, and any failure there is
        /// ignored.
        /// </summary>
        private static void CopyFolder(string sourceFolder, string targetFolder, bool clearTarget, string fileMask)
        {
            if (clearTarget)
            {
                try
                {
                    string[] files = Directory.GetFiles(targetFolder, "*.*", SearchOption.TopDirectoryOnly);
                    foreach (string file in files)
                    {
                        File.Delete(file);
                    }
                    string[] folders = Directory.GetDirectories(targetFolder, "*.*", SearchOption.TopDirectoryOnly);
                    foreach (string folder in folders)
                    {
                        Directory.Delete(folder, true);
                    }
                }
                catch (Exception) { }
            }
            // A copy error doesn't stop the loop. The messages are joined by newlines and thrown
            // together as one Exception after every file has been tried.
            string error = null;
            string[] items = Directory.GetFiles(sourceFolder, fileMask, SearchOption.AllDirectories);
            foreach (string item in items)
            {
                // For source "C:\a" and item "C:\a\x\y.class", the relative path is "x\y.class",
                // so folder "x" is created under the target before the copy. A top-level file has
                // an empty folder part and lands in targetFolder itself.
                string relativePath = Path.GetRelativePath(sourceFolder, item);
                try
                {
                    Directory.CreateDirectory(Path.Combine(targetFolder, Path.GetDirectoryName(relativePath)));
                    File.Copy(Path.Combine(sourceFolder, relativePath), Path.Combine(targetFolder, relativePath), true);
                }
                catch (Exception e)
                {
                    if (string.IsNullOrEmpty(error))
                    {
                        error = e.Message;
                    }
                    else
                    {
                        error += "\n" + e.Message;
                    }
                }
            }
            if (!string.IsNullOrEmpty(error))
            {
                throw new Exception(error);
            }
        }

        private string _archiveFile;
        public string Name { get { return _archiveFile; } }

        /// <summary>
        /// Accepts any existing folder, and any path ending in .class in any case, without reading
        /// it. Every other path, .jar and .zip included, must pass ZipFile.IsValid.
        /// </summary>
        public static bool IsValid(string archiveFile)
        {
            if (Directory.Exists(archiveFile))
            {
                return true;
            }
            switch (Path.GetExtension(archiveFile).ToLower())
            {
                case ".class":
                    return true;
            }
            return ZipFile.IsValid(archiveFile);
        }

        /// <summary>
        /// _mirrorFolder marks a handle whose folder holds copies to be written back on Close.
        /// _fullFolderMirrored says the whole source folder was copied, so Close clears the
        /// source's top level before writing back.
        /// </summary>
        private bool _mirrorFolder;
        private bool _fullFolderMirrored;

        /// <summary>
        /// Clears the handle and derives ReadOnly from access before choosing a handle. Mode and
        /// access otherwise reach only a ZipFile handle. A path that matches no case and fails
        /// ZipFile.IsValid throws NotSupportedException.
        /// </summary>
        public virtual void Open(string ArchiveFile, FileMode mode, FileAccess access)
        {
            _handle = null;
            ReadOnly = (access == System.IO.FileAccess.Read);
            if (Directory.Exists(ArchiveFile))
            {
                _archiveFile = Path.GetFullPath(ArchiveFile);
                if (ReadOnly)
                {
                    // A read-only folder gets a handle built on the folder path itself, and
                    // nothing is copied back on Close.
                    _handle = new NullFile(_archiveFile);
                }
                else
                {
                    _handle = new NullFile();
                    _mirrorFolder = true;
                    _fullFolderMirrored = true;
                    try
                    {
                        CopyFolder(_archiveFile, _handle.Folder, false);
                    }
                    catch (Exception)
                    {
                        // A failed copy leaves no object to dispose; dropping the handle here
                        // keeps the finalizer from clearing the source and copying the partial
                        // mirror back.
                        _handle.Dispose();
                        _handle = null;
                        throw;
                    }
                }
                return;
            }
            switch (Path.GetExtension(ArchiveFile).ToLower())
            {
                case ".jar":
                case ".zip":
                    _archiveFile = Path.GetFullPath(ArchiveFile);
                    _handle = new ZipFile(_archiveFile, mode, access);
                    break;
                case ".class":
                    // For "bin\Foo.class" the source folder is "bin" and the mask is "Foo.class",
                    // so only files of that name in "bin" or its subfolders are mirrored. A bare
                    // "Foo.class" uses the current folder ".".
                    string sourceFileMask = Path.GetFileName(ArchiveFile);
                    string sourceFolder = System.IO.Path.GetDirectoryName(ArchiveFile);
                    if (string.IsNullOrEmpty(sourceFolder))
                    {
                        sourceFolder = ".";
                    }
                    _archiveFile = Path.GetFullPath(sourceFolder);
                    _handle = new NullFile();
                    _mirrorFolder = true;
                    _fullFolderMirrored = false;
                    CopyFolder(_archiveFile, _handle.Folder, false, sourceFileMask);
                    break;
            }
            if (_handle == null)
            {
                if (ZipFile.IsValid(ArchiveFile))
                {
                    _archiveFile = Path.GetFullPath(ArchiveFile);
                    _handle = new ZipFile(_archiveFile, mode, access);
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
        }

        /// <summary>
        /// Order matters here. The handle's ReadOnly is set and any mirror is copied back before
        /// the handle is disposed, and the finally disposes and drops the handle even if the
        /// copy-back throws. A null handle makes repeated calls do nothing.
        /// </summary>
        protected virtual void Close()
        {
            if (_handle != null)
            {
                _handle.ReadOnly = ReadOnly;
                try
                {
                    if (!ReadOnly && _mirrorFolder)
                    {
                        // For a full folder mirror the source's top-level files and folders are
                        // removed first, so files deleted from the working copy also disappear
                        // from the source.
                        CopyFolder(_handle.Folder, _archiveFile, _fullFolderMirrored);
                    }
                }
                finally
                {
                    _handle.Dispose();
                    _handle = null;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose and the finalizer take the same path through Close, so an undisposed writable
        /// mirror is still copied back when the object is finalized.
        /// </summary>
        private void Dispose(bool disposing)
        {
            Close();
        }

        ~Archive()
        {
            Dispose(false);
        }

        /// <summary>
        /// Open sets this from the access mode. Setting it to true before Close skips the copy-back
        /// of a mirror.
        /// </summary>
        private bool _readOnly;
        public bool ReadOnly { get { return _readOnly; } set { _readOnly = value; } }

        public class Tools
        {
            public static void Create(string archiveFile, string sourceFolder, string[] sourceFiles)
            {
                ZipFile.Create(archiveFile, sourceFolder, sourceFiles);
            }

            public static string ExtractText(Archive jar, string fileName)
            {
                // Reads the whole member as text from its path in the archive's working folder.
                using (TextReader reader = System.Text.FileStream.CreateReader(jar.CompressedNameToTemporaryName(fileName)))
                {
                    return reader.ReadToEnd();
                }
            }

            public static string ExtractText(string archiveFile, string fileName)
            {
                // Opens the archive file through a separate ZipFileSystem mounted as drive 'a' and
                // reads the member at "a:\" plus fileName as text. The file system is disposed in
                // the finally even if reading throws.
                Explorer.Engine.FileSystemBase fileSystem = new Explorer.Engine.ZipFileSystem('a', archiveFile);
                try
                {
                    using (TextReader reader = System.Text.FileStream.CreateReader(fileSystem.OpenFile(Path.Combine("a:\\", fileName), FileMode.Open, FileAccess.Read, FileShare.Read)))
                    {
                        return reader.ReadToEnd();
                    }
                }
                finally
                {
                    fileSystem.Dispose();
                }
            }
        }
    }
}

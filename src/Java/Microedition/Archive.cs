/*
 * Opens a MIDlet suite either from its .jad descriptor or directly from its data file. Open first
 * resolves the descriptor and the jar it names, then hands the jar path to the base Open. Close
 * lets the base write the jar first. Then, if a descriptor was loaded and the archive is writable,
 * it stores the jar's new byte length in the descriptor and saves it.
 */
using System;
using System.IO;
using System.IO.Compression;
using Explorer.Engine;

namespace Java
{
    namespace Microedition
    {
        public class Archive : Java.Archive
        {
            string _descriptorFile;
            public Manifest Descriptor;

            /// <summary>
            /// The implicit base constructor opens nothing, so this Open call is the only one.
            /// </summary>
            public Archive(string archiveFile)
            {
                Open(archiveFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            }

            public Archive(string archiveFile, FileMode mode, FileAccess access)
            {
                Open(archiveFile, mode, access);
            }

            /// <summary>
            /// Any failure while resolving, such as a missing .jad, yields false instead of an
            /// exception.
            /// </summary>
            public static bool IsValid(string archiveFile)
            {
                try
                {
                    Manifest descriptor = null;
                    string descriptorFile, dataFile;
                    Resolve(archiveFile, out descriptorFile, out dataFile, ref descriptor);
                    return Java.Archive.IsValid(dataFile);
                }
                catch (Exception) { return false; }
            }

            /// <summary>
            /// For "C:\apps\game.jad" whose MIDlet-Jar-URL is "dl/game1.jar", only "game1.jar" is
            /// kept and joined to the descriptor's folder, giving "C:\apps\game1.jar". If that file
            /// is missing or the key is empty, "C:\apps\game.jar" is used instead. For a path that
            /// isn't .jad, the data file is the path itself and descriptor is left as passed in.
            /// </summary>
            static void Resolve(string ArchiveFile, out string descriptorFile, out string dataFile, ref Manifest descriptor)
            {
                dataFile = ArchiveFile;
                if (string.Compare(Path.GetExtension(ArchiveFile), ".jad", true) == 0)
                {
                    descriptorFile = Path.GetFullPath(ArchiveFile);
                    if (!File.Exists(descriptorFile))
                    {
                        throw new ArgumentException();
                    }
                    descriptor = Manifest.LoadFromFile(descriptorFile);
                    dataFile = descriptor["MIDlet-Jar-URL"];
                    if (string.IsNullOrEmpty(dataFile))
                    {
                        dataFile = Path.ChangeExtension(ArchiveFile, ".jar");
                    }
                    else
                    {
                        int i = dataFile.LastIndexOfAny(new char[] { '\\', '/' });
                        if (i >= 0)
                        {
                            dataFile = dataFile.Substring(i + 1);
                        }
                        dataFile = Path.Combine(Path.GetDirectoryName(descriptorFile), dataFile);
                        if (!File.Exists(dataFile))
                        {
                            dataFile = Path.ChangeExtension(ArchiveFile, ".jar");
                        }
                    }
                }
                else
                {
                    // Only the file name is kept, so a descriptor saved under this name is written
                    // relative to the current folder.
                    descriptorFile = Path.ChangeExtension(Path.GetFileName(ArchiveFile), ".jad");
                }
            }

            public override void Open(string ArchiveFile, FileMode mode, FileAccess access)
            {
                string dataFile;
                Resolve(ArchiveFile, out _descriptorFile, out dataFile, ref Descriptor);
                base.Open(dataFile, mode, access);
            }

            protected override void Close()
            {
                // The base Close runs first, so the jar is complete before its size is read for
                // MIDlet-Jar-Size.
                base.Close();
                if (!ReadOnly)
                {
                    if (Descriptor != null)
                    {
                        FileInfo fi = new FileInfo(base.Name);
                        Descriptor["MIDlet-Jar-Size"] = fi.Length.ToString();
                        Descriptor.SaveToFile(_descriptorFile);
                    }
                }
            }
        }
    }
}

/*
 * Builds a small Symbian 9 installation file byte by byte and checks that InstallationFile opens
 * it. Each structure is a Field (type word, length word, value, zero padding to four bytes);
 * Array, Text, Compressed and Description build on it, and Sis nests them into a header, a
 * deflated controller and a data section. The first test checks extracted contents, their names
 * and removal of the folder; the second checks that other files are refused and that a cut file
 * fails cleanly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using JavaUtils.Symbian;
using Xunit;

namespace JavaUtils.Tests
{
    /// <summary>
    /// Opening a Symbian 9 installation file that the test writes, through dumpsis's stand-in.
    /// </summary>
    public class SisTests
    {
        private static byte[] Concat(params byte[][] parts)
        {
            MemoryStream result = new MemoryStream();
            foreach (byte[] part in parts)
                result.Write(part, 0, part.Length);
            return result.ToArray();
        }

        private static byte[] Int(uint value) { return BitConverter.GetBytes(value); }
        private static byte[] Long(ulong value) { return BitConverter.GetBytes(value); }
        /// <summary>
        /// Zero bytes up to the next multiple of four: a 5-byte value gets (4 - 1) % 4 = 3, and an
        /// 8-byte value gets (4 - 0) % 4 = 0 rather than a full word.
        /// </summary>
        private static byte[] Pad(byte[] value) { return new byte[(4 - value.Length % 4) % 4]; }

        /// <summary>
        /// The length word holds the unpadded length, so a 6-byte value becomes 4 + 4 + 6 + 2 = 16
        /// bytes.
        /// </summary>
        private static byte[] Field(uint type, byte[] value)
        {
            return Concat(Int(type), Int((uint)value.Length), value, Pad(value));
        }

        /// <summary>
        /// Elements are stored as a length, their bytes and padding, with no type word of their
        /// own; with no values only the element type remains, as for the empty arrays in Sis.
        /// </summary>
        private static byte[] Array(uint type, params byte[][] values)
        {
            List<byte[]> parts = new List<byte[]>();
            parts.Add(Int(type));
            foreach (byte[] value in values)
                parts.Add(Concat(Int((uint)value.Length), value, Pad(value)));
            return Field(2, Concat(parts.ToArray()));
        }

        private static byte[] Text(string value) { return Field(1, Encoding.Unicode.GetBytes(value)); }

        /// <summary>
        /// The flag is 1 for zlib and 0 for stored bytes, and the eight-byte length is always the
        /// unpacked size, so the reader knows the result size before inflating.
        /// </summary>
        private static byte[] Compressed(byte[] raw, bool deflate)
        {
            byte[] payload = raw;
            if (deflate)
            {
                MemoryStream packed = new MemoryStream();
                // The zlib stream is disposed before ToArray so its last block and checksum are
                // flushed; MemoryStream.ToArray still works once the stream is closed.
                using (ZLibStream zlib = new ZLibStream(packed, CompressionLevel.Optimal))
                    zlib.Write(raw, 0, raw.Length);
                payload = packed.ToArray();
            }
            return Field(3, Concat(Int(deflate ? 1u : 0u), Long((ulong)raw.Length), payload));
        }

        /// <summary>
        /// The index points into the data section's payloads, which Sis lists in the same order as
        /// the descriptions: app at 0, readme at 1.
        /// </summary>
        private static byte[] Description(string target, uint index, int size)
        {
            byte[] hash = Field(25, Concat(Int(1), Field(37, new byte[20])));
            return Concat(Text(target), Text("x-epoc/x-app"), hash, Int(1), Int(0), Long((ulong)size), Long((ulong)size), Int(index));
        }

        /// <summary>
        /// App is deflated and readme stored, so one file goes through each compression path.
        /// </summary>
        public static byte[] Sis(byte[] app, byte[] readme)
        {
            byte[] installBlock = Field(28, Concat(
                Array(24, Description("!:\\sys\\bin\\app.exe", 0, app.Length), Description("c:\\data\\app\\readme.txt", 1, readme.Length)),
                Array(13), Array(26)));
            byte[] controller = Field(13, Concat(installBlock, Field(40, Int(0))));
            byte[] data = Field(30, Array(31, Array(32, Compressed(app, true), Compressed(readme, false))));
            return Concat(Int(0x10201A7A), Int(0), Int(0x12345678), Int(0), Field(12, Concat(Compressed(controller, true), data)));
        }

        [Fact]
        public void InstallationFileNamesEachExtractedFileByWhereItInstalls()
        {
            using (TempFolder folder = new TempFolder())
            {
                byte[] app = Encoding.ASCII.GetBytes(new string('a', 300) + "exe");
                byte[] readme = Encoding.ASCII.GetBytes("read me\n");
                File.WriteAllBytes(folder["app.sis"], Sis(app, readme));
                Assert.True(InstallationFile.IsValid(folder["app.sis"]));

                string extracted;
                Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
                using (InstallationFile sis = new InstallationFile(folder["app.sis"]))
                {
                    extracted = sis.Folder;
                    // Files are read inside the using block because disposing the InstallationFile
                    // removes its folder; the generated .pkg file is skipped.
                    foreach (string file in Directory.GetFiles(sis.Folder))
                        if (!file.EndsWith(".pkg"))
                            files.Add(sis.TemporaryNameToCompressedName(file), File.ReadAllBytes(file));
                }
                Assert.Equal(2, files.Count);
                // The keys show the drive colon dropped: "!:" becomes "!" and "c:" becomes "c".
                Assert.Equal(app, files["!\\sys\\bin\\app.exe"]);
                Assert.Equal(readme, files["c\\data\\app\\readme.txt"]);
                Assert.False(Directory.Exists(extracted));
            }
        }

        [Fact]
        public void OtherFilesAreRefusedAndACutFileFailsWithoutLeavingItsFolder()
        {
            using (TempFolder folder = new TempFolder())
            {
                Assert.False(InstallationFile.IsValid(folder.Write("a.txt", "not a sis file")));
                Assert.False(InstallationFile.IsValid(folder["missing.sis"]));

                byte[] sis = Sis(new byte[100], new byte[10]);
                File.WriteAllBytes(folder["cut.sis"], Concat(new ArraySegment<byte>(sis, 0, sis.Length - 60).ToArray()));
                Assert.True(InstallationFile.IsValid(folder["cut.sis"]));
                // Counting the temp path's subfolders shows that the failed constructor leaves no
                // new folder behind; the count only holds because the assembly runs tests one at a
                // time.
                int before = Directory.GetDirectories(Path.GetTempPath()).Length;
                Exception error = Assert.ThrowsAny<Exception>(() => new InstallationFile(folder["cut.sis"]));
                Assert.Contains("cut short", error.Message);
                Assert.Equal(before, Directory.GetDirectories(Path.GetTempPath()).Length);
            }
        }
    }
}

/*
 * Reads the name of the class declared in a compiled Java .class file by scanning its bytes.
 * GetClassName walks the constant pool once and remembers the stream offsets of Class and Utf8
 * entries. It then follows this_class to its Class entry and that entry's name index to a Utf8
 * entry, and converts the stored internal name to dotted Java form through ClassDescriptor. The
 * ReadU1 and ReadU2 helpers seek to an absolute offset, so every read also repositions the stream
 * for the next relative read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Java.Assembler
{
    public class ClassFile
    {
        // Constant pool tags:
        private const int CONSTANT_Class = 7;
        private const int CONSTANT_Fieldref = 9;
        private const int CONSTANT_Methodref = 10;
        private const int CONSTANT_InterfaceMethodref = 11;
        private const int CONSTANT_String = 8;
        private const int CONSTANT_Integer = 3;
        private const int CONSTANT_Float = 4;
        private const int CONSTANT_Long = 5;
        private const int CONSTANT_Double = 6;
        private const int CONSTANT_NameAndType = 12;
        private const int CONSTANT_Utf8 = 1;
        private const int CONSTANT_MethodHandle = 15;
        private const int CONSTANT_MethodType = 16;
        private const int CONSTANT_Dynamic = 17;
        private const int CONSTANT_InvokeDynamic = 18;
        private const int CONSTANT_Module = 19;
        private const int CONSTANT_Package = 20;

        /// <summary>
        /// Seeks to offset, reads one byte and leaves the position just after it; at end of stream
        /// ReadByte yields -1 and that value is returned.
        /// </summary>
        private static int ReadU1(Stream stream, long offset)
        {
            stream.Position = offset;
            int u1 = stream.ReadByte();
            stream.Position = offset + 1;
            return u1;
        }

        private static int ReadU1(Stream stream)
        {
            return ReadU1(stream, stream.Position);
        }

        private static int ReadU2(Stream stream, long offset)
        {
            int u1 = ReadU1(stream, offset);
            int u2 = ReadU1(stream, offset + 1);
            // Big-endian, as in the class-file format: bytes 0x01 0x2C give 0x012C = 300.
            return u2 + (u1 << 8);
        }

        private static int ReadU2(Stream stream)
        {
            return ReadU2(stream, stream.Position);
        }

        private static void Skip(Stream stream, long count)
        {
            stream.Position = stream.Position + count;
        }

        /// <summary>
        /// Gets the full name of the Java class (including packages) from a file.
        /// If the filename does not correspond to a valid Java class file,
        /// an error will be thrown.
        /// </summary>
        /// <param name="fileName">The name of the .class file.</param>
        /// <returns>Returns the full name of the Java class whose .class was specified.</returns>
        public static string GetClassName(string fileName)
        {
            Stream stream = new System.IO.FileStream(fileName, FileMode.Open, FileAccess.Read);
            try
            {
                Dictionary<int, long> cp = new Dictionary<int, long>();

                // Bytes 0 to 7 hold the magic number and the minor and major versions, so the
                // constant pool count is the u2 at offset 8; pool indices run from 1 to count - 1.
                int cpCount = ReadU2(stream, 8);

                for (int i = 1; i < cpCount; i++)
                {
                    int cpType = ReadU1(stream);
                    switch (cpType)
                    {
                        case CONSTANT_Class:
                            // Records the offset of the tag byte just read, so a later lookup can
                            // re-read and verify the tag.
                            cp.Add(i, stream.Position - 1);
                            Skip(stream, 2);
                            break;
                        case CONSTANT_Fieldref:
                        case CONSTANT_Methodref:
                        case CONSTANT_InterfaceMethodref:
                            Skip(stream, 4);
                            break;
                        case CONSTANT_String:
                        case CONSTANT_MethodType:
                        case CONSTANT_Module:
                        case CONSTANT_Package:
                            Skip(stream, 2);
                            break;
                        case CONSTANT_Integer:
                        case CONSTANT_Float:
                            Skip(stream, 4);
                            break;
                        case CONSTANT_Long:
                        case CONSTANT_Double:
                            Skip(stream, 8);
                            // Long and Double entries take two pool slots, so the index also
                            // passes over the following unused slot.
                            i++;
                            break;
                        case CONSTANT_NameAndType:
                        case CONSTANT_Dynamic:
                        case CONSTANT_InvokeDynamic:
                            Skip(stream, 4);
                            break;
                        case CONSTANT_MethodHandle:
                            Skip(stream, 3);
                            break;
                        case CONSTANT_Utf8:
                            cp.Add(i, stream.Position - 1);
                            int length = ReadU2(stream);
                            Skip(stream, length);
                            break;
                        default:
                            // An unknown tag stops the scan, since its length cannot be skipped.
                            throw new NotImplementedException();
                    }
                }

                Skip(stream, 2); // access flags
                // Only Class and Utf8 entries are in cp, so an index to any other entry fails in
                // the dictionary lookup with KeyNotFoundException rather than at the tag check.
                int this_class = ReadU2(stream);
                if (this_class < 1 || this_class >= cpCount) throw new ArgumentOutOfRangeException();
                stream.Position = cp[this_class];
                if (ReadU1(stream) != CONSTANT_Class) throw new ArgumentOutOfRangeException();
                stream.Position = cp[ReadU2(stream)];
                if (ReadU1(stream) != CONSTANT_Utf8) throw new ArgumentOutOfRangeException();
                string classFileDescriptor = "";
                // Reads the u2 length, then appends each following byte as one char.
                for (int i = ReadU2(stream); i > 0; i--)
                {
                    classFileDescriptor += (char)ReadU1(stream);
                }

                // An internal name such as java/lang/String comes out as java.lang.String.
                return ClassDescriptor.Convert(classFileDescriptor, DescriptorLanguage.ClassFile, DescriptorLanguage.Java);
            }
            finally
            {
                stream.Close();
            }
        }
    }
}

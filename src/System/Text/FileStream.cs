using System.IO;

namespace System.Text
{
	/// <summary>
	/// Text readers that take the encoding from a byte-order mark.
	/// </summary>
	public static class FileStream
	{
		public static StreamReader CreateReader(string fileName)
		{
			return CreateReader(File.OpenRead(fileName));
		}

		public static StreamReader CreateReader(Stream stream)
		{
			return new StreamReader(stream, GetEncoding(stream, Encoding.Default), false);
		}

		/// <summary>
		/// The encoding of the byte-order mark at the stream's position, or fallback when there is
		/// none; the position is left as it was.
		/// </summary>
		public static Encoding GetEncoding(Stream stream, Encoding fallback)
		{
			long position = stream.Position;
			byte[] bom = new byte[4];
			int length = stream.Read(bom, 0, 4);
			stream.Position = position;
			if (length >= 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF)
				return Encoding.UTF8;
			if (length >= 4 && bom[0] == 0xFF && bom[1] == 0xFE && bom[2] == 0 && bom[3] == 0)
				return Encoding.UTF32;
			if (length >= 2 && bom[0] == 0xFF && bom[1] == 0xFE)
				return Encoding.Unicode;
			if (length >= 2 && bom[0] == 0xFE && bom[1] == 0xFF)
				return Encoding.BigEndianUnicode;
			return fallback;
		}
	}
}

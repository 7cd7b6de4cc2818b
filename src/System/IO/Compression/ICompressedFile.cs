namespace System.IO.Compression
{
	/// <summary>
	/// A working copy of an archive in a folder: compressed names map to files in Folder.
	/// </summary>
	public interface ICompressedFile : IDisposable
	{
		string Folder { get; }
		string CompressedNameToTemporaryName(string fileName);
		string TemporaryNameToCompressedName(string fileName);
		string CreateFile(string fileName);
		bool ReadOnly { get; set; }
	}
}

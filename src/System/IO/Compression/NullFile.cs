namespace System.IO.Compression
{
	/// <summary>
	/// A plain folder as a working copy: a new temporary folder removed on Dispose, or a given
	/// folder used in place. Compressed names may use '\' or '/'.
	/// </summary>
	public class NullFile : ICompressedFile
	{
		private string _folder;
		private bool _temporary;

		public NullFile()
		{
			_folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(_folder);
			_temporary = true;
		}

		public NullFile(string folder)
		{
			_folder = Path.GetFullPath(folder);
		}

		public string Folder
		{
			get { return _folder; }
		}

		private bool _readOnly;
		public bool ReadOnly
		{
			get { return _readOnly; }
			set { _readOnly = value; }
		}

		public string CompressedNameToTemporaryName(string fileName)
		{
			return Path.Combine(_folder, fileName.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
		}

		public string TemporaryNameToCompressedName(string fileName)
		{
			return Path.GetRelativePath(_folder, fileName);
		}

		public string CreateFile(string fileName)
		{
			string result = CompressedNameToTemporaryName(fileName);
			Directory.CreateDirectory(Path.GetDirectoryName(result));
			return result;
		}

		public virtual void Dispose()
		{
			if (_temporary && Directory.Exists(_folder))
				Directory.Delete(_folder, true);
		}
	}
}

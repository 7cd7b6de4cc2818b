/*
 * Unpacks an existing, non-empty archive into the temporary folder that NullFile's parameterless
 * constructor creates. Unless ReadOnly, Dispose rebuilds the whole archive file from every file
 * under that folder and then deletes the folder. The constructor removes the folder itself on
 * failure, because a caller never receives an object it could dispose.
 */
namespace System.IO.Compression
{
	/// <summary>
	/// A zip or jar unpacked into a temporary folder. Unless ReadOnly, the folder is written back
	/// into the file on Dispose, META-INF/MANIFEST.MF first; entries always use '/'.
	/// </summary>
	public class ZipFile : NullFile
	{
		private string _fileName;

		public ZipFile(string fileName, FileMode mode, FileAccess access)
		{
			_fileName = Path.GetFullPath(fileName);
			// Only FileAccess.Read turns off writing back; Write and ReadWrite both keep changes.
			ReadOnly = (access == FileAccess.Read);
			// Only FileMode.Open requires the file; other modes let a missing file start as an
			// empty folder.
			if (mode == FileMode.Open && !File.Exists(_fileName))
			{
				base.Dispose();
				throw new FileNotFoundException("Archive not found", _fileName);
			}
			// A zero-length file is treated like a missing one rather than read as an archive.
			if (File.Exists(_fileName) && new FileInfo(_fileName).Length > 0)
			{
				try
				{
					using (ZipArchive zip = OpenRead(_fileName))
						foreach (ZipArchiveEntry entry in zip.Entries)
						{
							// Directory entries are skipped; CreateFile makes the folders for
							// files, so empty directories are not kept.
							if (entry.FullName.EndsWith("/"))
								continue;
							entry.ExtractToFile(CreateFile(entry.FullName), true);
						}
				}
				catch (Exception)
				{
					base.Dispose();
					throw;
				}
			}
		}

		private static ZipArchive OpenRead(string fileName)
		{
			// Disposing the returned archive also closes the file stream it owns.
			return new ZipArchive(File.OpenRead(fileName), ZipArchiveMode.Read);
		}

		/// <summary>
		/// Any exception while opening, a missing file included, gives false.
		/// </summary>
		public static bool IsValid(string fileName)
		{
			try
			{
				using (ZipArchive zip = OpenRead(fileName))
					return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Makes a zip of the named files of the folder.
		/// </summary>
		public static void Create(string archiveFile, string folder, string[] names)
		{
			using (Stream output = File.Create(archiveFile))
			using (ZipArchive zip = new ZipArchive(output, ZipArchiveMode.Create))
				foreach (string name in names)
					zip.CreateEntryFromFile(Path.Combine(folder, name), name.Replace('\\', '/'));
		}

		public override void Dispose()
		{
			try
			{
				if (!ReadOnly && _fileName != null)
				{
					string[] files = Directory.GetFiles(Folder, "*", SearchOption.AllDirectories);
					string manifest = CompressedNameToTemporaryName("META-INF/MANIFEST.MF");
					// Manifest first, then ordinal order, so the same folder gives the same entry
					// order on every write.
					Array.Sort(files, delegate(string a, string b)
					{
						if (a == b) return 0;
						if (a == manifest) return -1;
						if (b == manifest) return 1;
						return string.CompareOrdinal(a, b);
					});
					string[] names = new string[files.Length];
					for (int i = 0; i < files.Length; i++)
						names[i] = TemporaryNameToCompressedName(files[i]).Replace('\\', '/');
					Create(_fileName, Folder, names);
				}
				// A second Dispose then writes nothing.
				_fileName = null;
			}
			finally
			{
				// Runs even when writing fails, so the folder never outlives the object.
				base.Dispose();
			}
		}
	}
}

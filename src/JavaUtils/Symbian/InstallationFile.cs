/*
 * Wraps an installation package for read access by extracting it with the external dumpsis tool
 * into a private temporary folder, then mapping extracted paths back to the install paths listed
 * in the package descriptor. Open runs from the constructor: it extracts the archive, requires
 * exactly one .pkg file at the folder's top level, and parses it into the name table that
 * TemporaryNameToCompressedName consults. The folder is deleted when an open fails, on Dispose, or
 * by the finalizer.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Collections.Specialized;

namespace JavaUtils.Symbian
{
	public class InstallationFile : ICompressedFile, IDisposable
	{
		public static bool IsValid(string fileName)
		{
			// Any failure to open or read the file returns false instead of throwing, and a file
			// shorter than four bytes fails because ReadByte returns -1.
			try
			{
				Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
				try
				{
					int magic1 = stream.ReadByte();
					if (magic1 != 0x7a)
					{
						return false;
					}
					int magic2 = stream.ReadByte();
					if (magic2 != 0x1a)
					{
						return false;
					}
					int magic3 = stream.ReadByte();
					if (magic3 != 0x20)
					{
						return false;
					}
					int magic4 = stream.ReadByte();
					if (magic4 != 0x10)
					{
						return false;
					}
					return true;
				}
				finally
				{
					stream.Dispose();
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		public InstallationFile(string fileName)
		{
			Open(fileName, FileMode.Open, FileAccess.Read);
		}

		private string _folder;
		public string Folder
		{
			get
			{
				if (_folder == null)
				{
					// GetTempFileName creates an empty file with a unique name, and deleting it
					// lets a directory take the same unique path.
					string tempFileName = Path.GetTempFileName();
					File.Delete(tempFileName);
					Directory.CreateDirectory(tempFileName);
					_folder = tempFileName;
				}
				return _folder;
			}
		}

		public bool ReadOnly
		{
			get
			{
				return true;
			}
			set
			{
			}
		}

		private StringDictionary _names = new StringDictionary();

		private void LoadNameTable(string fileName)
		{
			TextReader textReader = System.Text.FileStream.CreateReader(fileName);
			try
			{
				string line;
				while ((line = textReader.ReadLine()) != null)
				{
					line = line.Trim();
					if (!String.IsNullOrEmpty(line) &&
						!line.StartsWith(";") &&
						line.StartsWith("\""))
					{
						// For example, the line "data.txt"-"c:\apps\data.txt" becomes
						// data.txt;c:\apps\data.txt" here, is cut at the closing quote, and splits
						// into source data.txt and target c:\apps\data.txt.
						line = line.Substring(1).Replace("\"-\"", ";");
						int position = line.IndexOf("\"");
						if (position < 0)
						{
							// La comilla final falta
							throw new ArgumentException();
						}
						else
						{
							line = line.Substring(0, position);
							// Extrae los dos campos
							String[] pair = line.Split(';');
							if (pair.Length != 2)
							{
								// No hay dos campos
								throw new ArgumentException();
							}
							else
							{
								string sourceName = pair[0];
								string targetName = pair[1];

								// Ignora entradas vacias
								if (!String.IsNullOrEmpty(targetName))
								{
									int mtmPosition = targetName.LastIndexOf(@":\");
									if (mtmPosition >= 0)
									{
										// Keeps the first character and drops everything through
										// the last ":\", so c:\apps\data.txt becomes
										// c\apps\data.txt.
										targetName = targetName.Substring(0, 1) + @"\" + targetName.Substring(mtmPosition + 2);
									}

									// Keys are upper-cased to match the lookup, and a second entry
									// with the same source name makes Add throw ArgumentException.
									_names.Add(sourceName.ToUpper(), targetName);
								}
							}
						}
					}
				}
			}
			finally
			{
				textReader.Dispose();
			}
		}

		public void Open(string ArchiveFile, FileMode mode, FileAccess access)
		{
			try
			{
				Process dumpSis = new Process();
				dumpSis.StartInfo.Arguments = String.Format("-x -i -l -d \"{0}\" \"{1}\"", Folder, Path.GetFullPath(ArchiveFile));
				dumpSis.StartInfo.FileName = Java.Configuration.GetFullPath("dumpsis.exe");
				dumpSis.StartInfo.RedirectStandardError = true;
				dumpSis.StartInfo.UseShellExecute = false;
				dumpSis.StartInfo.CreateNoWindow = true;
				string result = ProcessHelper.RunWithErrorOutput(dumpSis).Trim();
				dumpSis.Dispose();
				// Any text written to standard error is treated as failure and becomes the
				// exception message.
				if (!String.IsNullOrEmpty(result))
				{
					throw new Exception(result);
				}
				string[] handlerFiles = Directory.GetFiles(Folder, "*.pkg", SearchOption.TopDirectoryOnly);
				if (handlerFiles == null || handlerFiles.Length != 1)
				{
					throw new Exception("Package descriptor not found");
				}
				LoadNameTable(handlerFiles[0]);
			}
			catch (Exception)
			{
				// Deletes the partly filled temporary folder before rethrowing.
				CleanUp();
				throw;
			}
		}

		public string CompressedNameToTemporaryName(string fileName)
		{
			throw new NotSupportedException();
		}

		public string TemporaryNameToCompressedName(string fileName)
		{
			string relativeName = Path.GetRelativePath(_folder, fileName);
			string upperName = relativeName.ToUpper();
			if (_names.ContainsKey(upperName))
			{
				return _names[upperName];
			}
			// Names absent from the table come back as their path relative to the extraction
			// folder.
			return relativeName;
		}

		public string CreateFile(string fileName)
		{
			throw new NotSupportedException();
		}

		private void CleanUp()
		{
			if (_folder != null)
			{
				Directory.Delete(_folder, true);
				_folder = null;
			}
		}

		public void Dispose()
		{
			CleanUp();
		}
		~InstallationFile()
		{
			CleanUp();
		}
	}
}

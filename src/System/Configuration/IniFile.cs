/*
 * Reads INI text once into case-insensitive sections of case-insensitive keys, then answers every
 * lookup from memory. Keys that appear before any section header are ignored, a repeated header
 * continues the same section, and a repeated key keeps its last value.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;

namespace System.Configuration
{
	public interface ISettingsReader : IDisposable
	{
		string ReadString(string key, string defaultValue);
	}

	/// <summary>
	/// INI text: "[Section]" lines, "key=value" lines and ";" comments. A key is read as
	/// "Section/key"; a missing file reads as empty.
	/// </summary>
	public class IniFile : ISettingsReader
	{
		private Dictionary<string, NameValueCollection> _sections = new Dictionary<string, NameValueCollection>(StringComparer.OrdinalIgnoreCase);

		public IniFile(string fileName)
		{
			if (!File.Exists(fileName))
				return;
			NameValueCollection section = null;
			foreach (string raw in File.ReadAllLines(fileName))
			{
				string line = raw.TrimStart();
				if (line.StartsWith("["))
				{
					// The name is the text between "[" and the first "]", trimmed: "[ Main ] x"
					// gives "Main".
					string name = line.Substring(1, line.IndexOf(']') - 1).Trim();
					if (!_sections.TryGetValue(name, out section))
					{
						section = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
						_sections.Add(name, section);
					}
				}
				else if (section != null && !line.StartsWith(";") && line.IndexOf('=') > 0)
				{
					int i = line.IndexOf('=');
					// The line is split at the first "=", so "a=b=c" gives key "a" and value
					// "b=c"; only leading space is trimmed from the value, so any trailing spaces
					// stay part of it.
					section[line.Substring(0, i).Trim()] = line.Substring(i + 1).TrimStart();
				}
			}
		}

		public string ReadString(string key, string defaultValue)
		{
			int i = key.IndexOf('/');
			NameValueCollection section;
			if (i < 0 || !_sections.TryGetValue(key.Substring(0, i), out section))
				return defaultValue;
			string value = section[key.Substring(i + 1)];
			return value == null ? defaultValue : value;
		}

		public string[] ReadStrings(string key)
		{
			string value = ReadString(key, null);
			if (value == null)
				return new string[0];
			// The list is split without trimming: "a, b" gives "a" and " b".
			return value.Split(',');
		}

		public NameValueCollection ReadSection(string name)
		{
			NameValueCollection section;
			if (_sections.TryGetValue(name, out section))
				return section;
			return new NameValueCollection();
		}

		public void Dispose()
		{
		}
	}
}

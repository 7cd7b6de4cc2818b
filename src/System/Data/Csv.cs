using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace System.Data
{
	public interface IDataWriter : IDisposable
	{
		void Write(DataRow row);
	}

	/// <summary>
	/// Comma-separated text: a header line, then one line a row. Fields holding the separator, a
	/// quote or a line break are quoted, with quotes doubled.
	/// </summary>
	public static class Csv
	{
		private class Writer : IDataWriter
		{
			private TextWriter _writer;
			private int _count;

			public Writer(string fileName, DataColumnCollection columns)
			{
				_writer = new StreamWriter(fileName, false, new UTF8Encoding(true));
				_count = columns.Count;
				string[] names = new string[_count];
				for (int i = 0; i < _count; i++)
					names[i] = columns[i].ColumnName;
				WriteLine(names);
			}

			private void WriteLine(object[] values)
			{
				StringBuilder line = new StringBuilder();
				for (int i = 0; i < values.Length; i++)
				{
					if (i > 0)
						line.Append(',');
					line.Append(Quote(Convert.ToString(values[i], CultureInfo.InvariantCulture)));
				}
				_writer.WriteLine(line.ToString());
			}

			public void Write(DataRow row)
			{
				WriteLine(row.ItemArray);
			}

			public void Dispose()
			{
				_writer.Dispose();
			}
		}

		private static string Quote(string value)
		{
			if (value.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) < 0)
				return value;
			return "\"" + value.Replace("\"", "\"\"") + "\"";
		}

		/// <summary>
		/// Splits one record, reading further lines while a quoted field is open; null at the end.
		/// </summary>
		private static List<string> ReadRecord(TextReader reader, char separator)
		{
			string line = reader.ReadLine();
			if (line == null)
				return null;
			List<string> fields = new List<string>();
			StringBuilder field = new StringBuilder();
			bool quoted = false;
			int i = 0;
			while (true)
			{
				if (i >= line.Length)
				{
					if (!quoted)
						break;
					string next = reader.ReadLine();
					if (next == null)
						break;
					field.Append('\n');
					line = next;
					i = 0;
					continue;
				}
				char c = line[i++];
				if (quoted)
				{
					if (c != '"')
						field.Append(c);
					else if (i < line.Length && line[i] == '"')
					{
						field.Append('"');
						i++;
					}
					else
						quoted = false;
				}
				else if (c == '"')
					quoted = true;
				else if (c == separator)
				{
					fields.Add(field.ToString());
					field.Length = 0;
				}
				else
					field.Append(c);
			}
			fields.Add(field.ToString());
			return fields;
		}

		public static IDataWriter CreateWriter(string fileName, DataColumnCollection columns)
		{
			return new Writer(fileName, columns);
		}

		/// <summary>
		/// Reads a file written by CreateWriter back with the columns' types.
		/// </summary>
		public static IDataReader CreateReader(string fileName, DataColumnCollection columns)
		{
			DataTable table = new DataTable();
			foreach (DataColumn column in columns)
				table.Columns.Add(column.ColumnName, column.DataType);
			using (TextReader reader = System.Text.FileStream.CreateReader(fileName))
			{
				ReadRecord(reader, ',');
				List<string> fields;
				while ((fields = ReadRecord(reader, ',')) != null)
				{
					DataRow row = table.NewRow();
					for (int i = 0; i < fields.Count && i < table.Columns.Count; i++)
						if (fields[i] != "")
							row[i] = Convert.ChangeType(fields[i], table.Columns[i].DataType, CultureInfo.InvariantCulture);
					table.Rows.Add(row);
				}
			}
			return table.CreateDataReader();
		}

		public static void SaveTable(DataTable table, string fileName)
		{
			using (IDataWriter writer = CreateWriter(fileName, table.Columns))
				foreach (DataRow row in table.Rows)
					writer.Write(row);
		}

		/// <summary>
		/// Reads a header line and the rows after it as text columns. The separator is a tab when
		/// the header holds one, else a comma.
		/// </summary>
		public static DataTable LoadTable(TextReader reader)
		{
			DataTable table = new DataTable();
			string header = reader.ReadLine();
			if (header == null)
				return table;
			char separator = header.IndexOf('\t') >= 0 ? '\t' : ',';
			foreach (string name in ReadRecord(new StringReader(header), separator))
				table.Columns.Add(name.Trim());
			List<string> fields;
			while ((fields = ReadRecord(reader, separator)) != null)
			{
				if (fields.Count == 1 && fields[0].Trim() == "")
					continue;
				DataRow row = table.NewRow();
				for (int i = 0; i < fields.Count && i < table.Columns.Count; i++)
					row[i] = fields[i].Trim();
				table.Rows.Add(row);
			}
			return table;
		}
	}
}

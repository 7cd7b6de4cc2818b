/*
 * Writes DataTable-shaped data into an SQLite file through one connection that opens in the
 * constructor and stays open until Dispose. Columns take their names from the DataTable and get
 * integer, real or text types from their .NET types, and all rows go in within a single
 * transaction.
 */
using Microsoft.Data.Sqlite;

namespace System.Data.Common
{
	/// <summary>
	/// Stand-in for the Access (Jet) engine, which runs on Windows only: the .mdb file is an
	/// SQLite database here.
	/// </summary>
	public class DbBridge : IDisposable
	{
		private SqliteConnection _connection;

		public DbBridge(string fileName)
		{
			// Pooling is off so that disposing the connection closes the file rather than leaving
			// it held by a pool.
			_connection = new SqliteConnection("Data Source=" + fileName + ";Pooling=False");
			_connection.Open();
		}

		private static string ColumnType(Type type)
		{
			if (type == typeof(int) || type == typeof(long) || type == typeof(short))
				return "INTEGER";
			if (type == typeof(double) || type == typeof(float))
				return "REAL";
			return "TEXT";
		}

		private void Execute(string sql)
		{
			using (SqliteCommand command = new SqliteCommand(sql, _connection))
				command.ExecuteNonQuery();
		}

		/// <summary>
		/// Creates (or replaces) the table from the DataTable's columns and fills it from the
		/// reader, else from the table's rows.
		/// </summary>
		public void CreateTable(string name, DataTable table, IDataReader reader, SingleProgress progress)
		{
			string columns = "";
			string parameters = "";
			for (int c = 0; c < table.Columns.Count; c++)
			{
				columns += (c > 0 ? ", " : "") + "\"" + table.Columns[c].ColumnName + "\" " + ColumnType(table.Columns[c].DataType);
				parameters += (c > 0 ? ", " : "") + "$p" + c;
			}
			Execute("DROP TABLE IF EXISTS \"" + name + "\"");
			Execute("CREATE TABLE \"" + name + "\" (" + columns + ")");

			// One transaction around all the inserts makes them a single commit rather than one
			// per row.
			using (SqliteTransaction transaction = _connection.BeginTransaction())
			using (SqliteCommand insert = new SqliteCommand("INSERT INTO \"" + name + "\" VALUES (" + parameters + ")", _connection, transaction))
			{
				for (int c = 0; c < table.Columns.Count; c++)
					insert.Parameters.Add(new SqliteParameter("$p" + c, null));
				ulong count = 0;
				if (reader != null)
				{
					while (reader.Read())
					{
						for (int c = 0; c < table.Columns.Count; c++)
							insert.Parameters[c].Value = reader.GetValue(c);
						insert.ExecuteNonQuery();
						// Progress is stepped only for reader rows, with the running count.
						if (progress != null)
							progress.Step(++count);
					}
				}
				else
				{
					foreach (DataRow row in table.Rows)
					{
						for (int c = 0; c < table.Columns.Count; c++)
							insert.Parameters[c].Value = row[c];
						insert.ExecuteNonQuery();
					}
				}
				transaction.Commit();
			}
			if (progress != null)
				progress.Close();
		}

		public void Dispose()
		{
			_connection.Dispose();
		}
	}
}

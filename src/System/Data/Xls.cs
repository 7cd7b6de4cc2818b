using System.Globalization;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace System.Data
{
	/// <summary>
	/// .xls workbooks through NPOI. A table goes into the sheet named by its TableName ("Sheet1"
	/// when empty), header row first.
	/// </summary>
	public static class Xls
	{
		private static string SheetName(DataTable table)
		{
			return string.IsNullOrEmpty(table.TableName) ? "Sheet1" : table.TableName;
		}

		private static void SetCell(IRow row, int index, object value)
		{
			if (value == null || value is DBNull)
				return;
			ICell cell = row.CreateCell(index);
			if (value is int || value is long || value is double || value is float || value is short)
				cell.SetCellValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
			else
				cell.SetCellValue(Convert.ToString(value, CultureInfo.InvariantCulture));
		}

		public static void SaveTable(DataTable table, string fileName)
		{
			SaveTable(table, null, fileName, null);
		}

		/// <summary>
		/// Adds the sheet to an existing workbook, or replaces the sheet of that name. Rows come
		/// from the reader when there is one, else from the table.
		/// </summary>
		public static void SaveTable(DataTable table, IDataReader reader, string fileName, SingleProgress progress)
		{
			HSSFWorkbook workbook;
			if (File.Exists(fileName) && new FileInfo(fileName).Length > 0)
				using (Stream input = File.OpenRead(fileName))
					workbook = new HSSFWorkbook(input);
			else
				workbook = new HSSFWorkbook();

			string name = SheetName(table);
			int index = workbook.GetSheetIndex(name);
			ISheet sheet = workbook.CreateSheet(name + "~");
			if (index >= 0)
			{
				workbook.RemoveSheetAt(index);
				workbook.SetSheetOrder(sheet.SheetName, index);
			}
			workbook.SetSheetName(workbook.GetSheetIndex(sheet), name);

			IRow header = sheet.CreateRow(0);
			for (int c = 0; c < table.Columns.Count; c++)
				header.CreateCell(c).SetCellValue(table.Columns[c].ColumnName);

			int r = 1;
			if (reader != null)
			{
				while (reader.Read())
				{
					IRow row = sheet.CreateRow(r);
					for (int c = 0; c < table.Columns.Count; c++)
						SetCell(row, c, reader.GetValue(c));
					if (progress != null)
						progress.Step((ulong)r);
					r++;
				}
			}
			else
			{
				foreach (DataRow item in table.Rows)
				{
					IRow row = sheet.CreateRow(r++);
					for (int c = 0; c < table.Columns.Count; c++)
						SetCell(row, c, item[c]);
				}
			}
			if (progress != null)
				progress.Close();

			using (Stream output = File.Create(fileName))
				workbook.Write(output);
		}

		/// <summary>
		/// Reads a sheet with its header row as the columns; an empty table when the sheet is
		/// missing.
		/// </summary>
		public static DataTable LoadTable(string fileName, string sheetName)
		{
			DataTable table = new DataTable(sheetName);
			HSSFWorkbook workbook;
			using (Stream input = File.OpenRead(fileName))
				workbook = new HSSFWorkbook(input);
			ISheet sheet = workbook.GetSheet(sheetName);
			if (sheet == null || sheet.GetRow(0) == null)
				return table;

			IRow header = sheet.GetRow(0);
			for (int c = 0; c < header.LastCellNum; c++)
				table.Columns.Add(header.GetCell(c) == null ? "Column" + c : header.GetCell(c).ToString());
			for (int r = 1; r <= sheet.LastRowNum; r++)
			{
				IRow row = sheet.GetRow(r);
				if (row == null)
					continue;
				DataRow item = table.NewRow();
				for (int c = 0; c < table.Columns.Count; c++)
				{
					ICell cell = row.GetCell(c);
					if (cell == null)
						continue;
					if (cell.CellType == CellType.Numeric)
						item[c] = cell.NumericCellValue.ToString(CultureInfo.InvariantCulture);
					else
						item[c] = cell.ToString();
				}
				table.Rows.Add(item);
			}
			return table;
		}
	}
}

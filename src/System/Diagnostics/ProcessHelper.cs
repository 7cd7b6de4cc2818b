namespace System.Diagnostics
{
	public static class ProcessHelper
	{
		/// <summary>
		/// Starts the process, reads all of its standard error and waits for it to end.
		/// </summary>
		public static string RunWithErrorOutput(Process process)
		{
			process.Start();
			string errorOutput = process.StandardError.ReadToEnd();
			process.WaitForExit();
			return errorOutput;
		}
	}
}

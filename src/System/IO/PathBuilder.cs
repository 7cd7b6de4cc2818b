namespace System.IO
{
	public static class PathBuilder
	{
		public static string GetRelativePath(string folder, string path)
		{
			return Path.GetRelativePath(folder, path);
		}
	}
}

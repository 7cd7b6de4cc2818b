using System.IO;

namespace System.Resources
{
	public static class Assembly
	{
		/// <summary>
		/// The text of this program's embedded resource whose name ends with name.
		/// </summary>
		public static string GetResourceText(string name)
		{
			System.Reflection.Assembly assembly = typeof(Assembly).Assembly;
			foreach (string resource in assembly.GetManifestResourceNames())
			{
				if (resource.EndsWith(name))
				{
					using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(resource)))
						return reader.ReadToEnd();
				}
			}
			throw new MissingManifestResourceException(name);
		}
	}
}

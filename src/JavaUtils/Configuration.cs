/*
 * Reads values from JavaUtils.ini and copies template files, resolving both through
 * Java.Configuration.GetFullPath.
 */
using System.Configuration;
using System.IO;
using Java;

namespace JavaUtils
{
  public class Configuration
  {
    public static IniFile GetSettings()
    {
      return new IniFile(global::Java.Configuration.GetFullPath("JavaUtils.ini"));
    }

    public static string GetString(string key)
    {
      // Each call opens and disposes its own reader.
      using (ISettingsReader ini = GetSettings())
      {
        return ini.ReadString(key, null);
      }
    }

    public static void CopyTemplate(string templateName, string targetFile)
    {
      string sourceFile = global::Java.Configuration.GetFullPath(templateName);
      // Falls back to the name with .template added; the copy overwrites targetFile.
      if (!File.Exists(sourceFile))
        sourceFile = global::Java.Configuration.GetFullPath(templateName + ".template");
      File.Copy(sourceFile, targetFile, true);
    }
  }
}

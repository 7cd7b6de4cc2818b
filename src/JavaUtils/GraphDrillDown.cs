/*
 * Turns graph names into full paths under an output folder, returning true only the first time a
 * name is seen; a new name also gets its directory created and advances progress.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JavaUtils
{
  public class GraphDrillDown
  {
    private string _outputFolder;

    private string _graphExtension;

    private List<string> _names = new List<string>();

    public GraphDrillDown(string outputFolder, string graphExtension)
    {
      _outputFolder = outputFolder;
      _graphExtension = graphExtension;
    }

    public bool Enabled;

    private bool CreateFile(ref string fileName)
    {
      if (!Enabled)
      {
        fileName = null;
        return false;
      }

      // Upper-casing makes "Foo" and "foo" count as one graph.
      string compareName = fileName.ToUpper();

      string file = Path.Combine(_outputFolder, fileName + _graphExtension);
      // fileName gets the full path even for a repeat, before the false return.
      fileName = Path.GetFullPath(file);

      if (_names.Contains(compareName))
        return false;

      _names.Add(compareName);

      Directory.CreateDirectory(Path.GetDirectoryName(file));
      Progress.Step();

      return true;
    }

    public static bool CreateFile(GraphDrillDown owner, ref string fileName)
    {
      if (owner == null)
      {
        fileName = null;
        return false;
      }
      return owner.CreateFile(ref fileName);
    }

    
  }
}

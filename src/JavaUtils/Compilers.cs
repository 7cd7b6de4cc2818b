/*
 * Holds compiler entries in order, built from their parts, and finds or removes one by name,
 * matching names without regard to case.
 */
using System.Collections.Generic;
using Java;

namespace JavaUtils
{
  public class Compilers : List<CompilerInfo>
  {
    public Compilers()
      : base()
    {
    }

    public void Add(string name, Java.Compiler engine, string defaultSourceExtension)
    {
      CompilerInfo info = new CompilerInfo();
      info.Name = name;
      info.Engine = engine;
      info.DefaultSourceExtension = defaultSourceExtension;

      Add(info);
    }

    private int IndexOf(string key)
    {
      for (int i = 0; i < Count; i++)
      {
        // Ignores case; the first match wins, so a later same-named entry is never reached.
        if (string.Compare(this[i].Name, key, true) == 0)
          return i;
      }
      return -1;
    }

    public CompilerInfo this[string key]
    {
      get {
        int index = IndexOf(key);
        if (index >= 0)
          return this[index];

        // Unknown names give null rather than an exception.
        return null;
      }
      
    }


    public void Remove(string key)
    {
      int index = IndexOf(key);
      if (index >= 0)
        RemoveAt(index);
    }

  }
}

using System;
using System.Text;
using Java;

namespace JavaUtils
{
  public class XRefNode
  {
    public enum ItemKinds
    {
      Interface,
      Class,
      Field,
      Method,
      AbstractMethod,
      Package,
    }

    public enum Locations
    {
      Internal,
      External,
      Any,
    }

    public string ClassName;

    public string ItemName;

    public string ItemSignature;

    public ItemKinds ItemKind;

    public Locations Location;

    public bool IsSynchronized;

    public bool IsStatic;

    public int UniqueId;

    public int UniqueIdOfParent;

    public int CountOfGroupedComponents;//used in 'cohesions'

    public string ThreadName;//used in ServerThreadedCodeAnalyzer

    public string Url;//used in MethodChainExplorer

    /// <summary>
    /// This value is used in the IndependenceBasedMetric algorithm.
    /// For any PACKAGE, the value is a sum of weights of all INTERNAL METHODS that represent the total effort.
    /// For any INTERNAL METHOD, the value is a the method's complexity multiplied by its STANDALONE weight
    /// </summary>
    public int Weight;

    public string GetId(bool includeClassName)
    {
      string type = "";
      string parms = "";
      // Text before the first "(" is the type and the rest is the parameter list, e.g. "int
      // (String a)" with item "get" gives "int get(String a)".
      if (!string.IsNullOrEmpty(ItemSignature))
      {
        int firstParenIndex = ItemSignature.IndexOf("(");
        if (firstParenIndex < 0)
        {
          // With no parenthesis the whole signature is taken as the type.
          type = ItemSignature + " ";
        }
        else
        {
          type = ItemSignature.Substring(0, firstParenIndex).Trim() + " ";
          parms = ItemSignature.Substring(firstParenIndex).Trim();
        }
      }
      StringBuilder sb = new StringBuilder();
      if (!string.IsNullOrEmpty(type))
        sb.Append(type);

      if (includeClassName)
      {
        // The dot is added only when both class and item names are present, so a class node's id
        // is just the class name.
        if (!string.IsNullOrEmpty(ClassName))
        {
          sb.Append(ClassName);
          if (!string.IsNullOrEmpty(ItemName))
            sb.Append(".");
        }
      }
      sb.Append(ItemName);
      if (!string.IsNullOrEmpty(parms))
        sb.Append(parms);
      return sb.ToString();
    }

    public string Id
    {
      get { return GetId(true); }
    }

    public TraceStatus Trace = TraceStatus.Undefined;

    /// <summary>
    /// Hashing uses only UniqueId, so nodes with different UniqueId values never share a hash code,
    /// whatever their names.
    /// </summary>
    public override int GetHashCode()
    {
      return UniqueId;
    }

  }
}

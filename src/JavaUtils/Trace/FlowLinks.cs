/*
 * Builds a cross reference of caller-to-callee links for one thread from a sequence of log
 * entries, with a synthetic root method named after the thread standing for its start. Push links
 * the entry on top of an internal stack to the new entry and makes it the new top, and Pop ends
 * it, so pushes and pops must follow the log's nesting. Entries marked "<synchronized>" are
 * pass-through: calls inside them are linked to the enclosing method. With a summary FlowLinks,
 * every link is repeated there, and links from this root attach to the summary's own root, so
 * several threads merge into one graph.
 */
using System;
using System.Collections.Generic;
using Java.Assembler;
using JavaUtils.Trace;
using System.Data;
using System.Diagnostics;

namespace JavaUtils.Trace
{
  public class FlowLinks : CrossReference
  {
    /// <summary>
    /// ID of the root entry; Push uses it to tell the thread root from real callers.
    /// </summary>
    private const int RootID = -1;
    public string ID;
    private LogEntry _root;
    private FlowLinks _summary;
    private Stack<LogEntry> _stack = new Stack<LogEntry>();
    private XRefNode _cachedAddMethodResult;
    private string _cachedAddMethodValue;

    public FlowLinks(string id)
      : base(true)
    {
      Initialize(id, null);
    }

    public FlowLinks(string id, FlowLinks summary)
      : base(true)
    {
      Initialize(id, summary);
    }

    /// <summary>
    /// The root's value is a Java method text such as "void &lt;native&gt;.T1.run()" for id T1, so
    /// AddMethod parses it like any other Java entry.
    /// </summary>
    private void Initialize(string id, FlowLinks summary)
    {
      ID = id;
      _root = new LogEntry();
      _root.Column = id;
      _root.Value = "void <native>." + id + ".run()";
      _root.ContainsMethodName = LogEntry.MethodName.Java;
      _root.ID = RootID;
      _stack.Push(_root);
      _summary = summary;
    }

    /// <summary>
    /// Only the most recent value is cached, so consecutive entries with the same text reuse the
    /// node; the cache key is the text alone.
    /// </summary>
    private XRefNode AddMethod(LogEntry item)
    {
      if (item.Value == _cachedAddMethodValue)
      {
        return _cachedAddMethodResult;
      }

      switch (item.ContainsMethodName)
      {
        case LogEntry.MethodName.Java:
          string className;
          string name;
          string signature;

          MethodDescriptor descriptor = new MethodDescriptor(
            item.Value,
            DescriptorLanguage.Java
          );
          className = descriptor.Class.ConvertTo(DescriptorLanguage.Java);
          name = descriptor.Name;

          Java.Assembler.MethodSignature method = new Java.Assembler.MethodSignature(
            item.Value,
            DescriptorLanguage.Java
          );
          signature = method.ConvertTo(DescriptorLanguage.Java);

          _cachedAddMethodResult = this.Add(
            className,
            name,
            signature,
            XRefNode.ItemKinds.Method,
            XRefNode.Locations.Any
          );
          break;
        case LogEntry.MethodName.OtherButTyped:
          string nativeClassName;
          string nativeName;
          string nativeSignature;

          // Example: "int ns::Foo::bar(int x)" becomes "int ns.Foo.bar(int x)". The part before
          // the first space gives signature "int (...)", the parameter list is dropped, and the
          // last dot splits class <native>.ns.Foo from name bar. A text with no dot gets name "_";
          // a text with no space makes Substring throw.
          string value = item.Value.Replace("::", ".");
          int spaceSeparator = value.IndexOf(" ");
          nativeSignature = value.Substring(0, spaceSeparator);
          value = value.Substring(spaceSeparator + 1);
          int lpar = value.IndexOf("(");
          if (lpar < 0)
          {
            nativeSignature += " (...)";
          }
          else
          {
            nativeSignature += " (...)";
            value = value.Substring(0, lpar);
          }
          int dotSeparator = value.LastIndexOf(".");
          if (dotSeparator < 0)
          {
            nativeClassName = "<native>." + value;
            nativeName = "_";
          }
          else
          {
            nativeClassName = "<native>." + value.Substring(0, dotSeparator);
            nativeName = value.Substring(dotSeparator + 1);
          }

          _cachedAddMethodResult = this.Add(
            nativeClassName,
            nativeName,
            nativeSignature,
            XRefNode.ItemKinds.Method,
            XRefNode.Locations.Any
          );
          break;
        case LogEntry.MethodName.None:
          // Untyped entries become a method with only a name, the whole text.
          _cachedAddMethodResult = this.Add(
            null,
            item.Value,
            null,
            XRefNode.ItemKinds.Method,
            XRefNode.Locations.Any
          );
          break;
        default:
          throw new NotImplementedException();
      }
      _cachedAddMethodValue = item.Value;

      return _cachedAddMethodResult;
    }

    /// <summary>
    /// Looks the class up first, so adding a known class returns the existing node.
    /// </summary>
    public XRefNode AddClass(string className)
    {
      XRefNode found = this.FindClass(
        className,
        XRefNode.Locations.Any
      );

      if (found == null)
      {
        found = this.AddClass(
          className,
          XRefNode.Locations.Any
        );
      }

      return found;
    }

    internal void SummaryLink(
      ref LogEntry targetItem
    )
    {
      SummaryLink(ref _root, ref targetItem);
    }

    internal void SummaryLink(
      ref LogEntry sourceItem,
      ref LogEntry targetItem
    )
    {
      XRefNode sourceMethod = AddMethod(sourceItem);
      XRefNode targetMethod = AddMethod(targetItem);

      LinkMethods(sourceMethod, targetMethod);
    }

    private static bool IsPassThrough(
      ref LogEntry item
    )
    {
      return item.Value.Contains("<synchronized>");
    }

    public void Push(
      ref LogEntry targetItem
    )
    {
      LogEntry sourceItem = _stack.Peek();

      XRefNode sourceMethod = AddMethod(sourceItem);
      XRefNode targetMethod = AddMethod(targetItem);

      LinkMethods(sourceMethod, targetMethod);

      // A pass-through entry pushes its caller again, so calls inside it link to that caller,
      // while Pop still removes one level.
      if (IsPassThrough(ref targetItem))
      {
        _stack.Push(sourceItem);
      }
      else
      {
        _stack.Push(targetItem);
      }
      if (_summary != null)
      {
        // Calls from this thread's root are linked from the summary's own root instead.
        if (sourceItem.ID == RootID)
        {
          _summary.SummaryLink(ref targetItem);
        }
        else
        {
          _summary.SummaryLink(ref sourceItem, ref targetItem);
        }
      }
    }


    public void Pop()
    {
      _stack.Pop();
    }

    public void SaveComponents(DataTable t)
    {
      SaveComponents(t, ID, false);
    }

    public void SaveLinks(DataTable t)
    {
      SaveLinks(t, ID, false);
    }

    public void SetThread()
    {
      SetThread(ID);
    }
  }
}

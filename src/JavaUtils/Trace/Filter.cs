/*
 * Extends a class filter with per-call decisions for the tracer, driven by trace statuses in a
 * cross reference that Encoder attaches after loading the filter file. SetCaller must come before
 * UseHeader() or AcceptsCallTo, since both judge the current caller's links. With no dictionary
 * attached, every call is accepted and a Maybe header counts as yes.
 */
using System;
using System.Collections.Generic;
using Java.Assembler;
using Java;
using JavaUtils.Assembler;

namespace JavaUtils.Trace
{
  public class Filter : ClassFilter
  {
    private string _fileName;
    public CrossReference Dictionary;
    private XRefNode _caller;

    public Filter()
    {
    }

    public Filter(string fileName)
    {
      _fileName = fileName;
    }

    public string FileName
    {
      get
      {
        return _fileName;
      }
    }

    public void SetCaller(XRefNode sourceMethod)
    {
      _caller = sourceMethod;
    }

    /// <summary>
    /// Yes and No decide directly. For Maybe, a method logs its own header unless some link into it
    /// has a status other than Yes or Maybe; each call scans all links. A null method gives false.
    /// </summary>
    public bool UseHeader(XRefNode method)
    {
      if (method == null)
      {
        return false;
      }

      switch (method.Trace)
      {
        case TraceStatus.Yes:
          return true;
        case TraceStatus.No:
          return false;
        case TraceStatus.Maybe:
          if (Dictionary == null)
          {
            return true;
          }

          bool result = true;
          foreach (XRefLink item in Dictionary.Links)
          {
            if (
              item.To == method &&
              item.Trace != TraceStatus.Yes &&
              item.Trace != TraceStatus.Maybe
            )
            {
              // maybe is considered to be true
              result = false;
              break;
            }
          }
          return result;
        default:
          throw new NotImplementedException();
      }
    }

    public bool UseHeader()
    {
      return UseHeader(_caller);
    }

    /// <summary>
    /// The call is accepted when there is no dictionary, no target, or no link from the caller to
    /// the target. Otherwise the link's status decides; a Maybe link defers to the target's status,
    /// then to the status of the link's end, where Maybe counts as yes.
    /// </summary>
    public bool AcceptsCallTo(XRefNode targetMethod)
    {
      if (Dictionary == null)
      {
        // all
        return true;
      }
      if (targetMethod == null)
      {
        // ignore
        return true;
      }

      XRefLink link = Dictionary.Find(_caller, targetMethod);
      if (link == null)
      {
        // ignore
        return true;
      }

      switch (link.Trace)
      {
        case TraceStatus.Yes:
          return true;
        case TraceStatus.No:
          return false;
        case TraceStatus.Maybe:
          switch (targetMethod.Trace)
          {
            case TraceStatus.Yes:
              return true;
            case TraceStatus.No:
              return false;
            case TraceStatus.Maybe:
              switch (link.To.Trace)
              {
                case TraceStatus.Yes:
                  return true;
                case TraceStatus.No:
                  return false;
                case TraceStatus.Maybe:
                  return true;
                default:
                  throw new NotSupportedException();
              }
            default:
              throw new NotImplementedException();
          }
        default:
          throw new ArgumentException();
      }
    }

    public bool AcceptsCallTo(string targetMethod)
    {
      if (Dictionary == null)
      {
        // all
        return true;
      }

      // If Find returns null, the node overload accepts the call.
      return AcceptsCallTo(Dictionary.Find(targetMethod));
    }
  }
}

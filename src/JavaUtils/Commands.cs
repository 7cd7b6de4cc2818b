/*
 * Runs preverification over an archive's classes and builds a cross-reference of the names they
 * declare and use. Preverify opens the archive read-write and walks its classes in name order,
 * handing each accepted one to the toolkit's preverifier. On failure it marks the archive
 * read-only, so Close skips copying a mirrored folder back. CollectNames makes two passes over the
 * sorted classes. The first registers every accepted class, interface, field and method as
 * internal. The second records referenced names not found internally as external and, when asked,
 * links each method to the methods it calls.
 */
using System;
using System.Xml;
using System.Diagnostics;
using System.IO;
using Java;

namespace JavaUtils
{
    public class Commands
    {
        // preverify .class files
        public static void Preverify(string archiveFile)
        {
            Preverify(archiveFile, new Assembler.ClassFilter(), null);
        }

        public static void Preverify(string archiveFile, string classPath)
        {
            Preverify(archiveFile, new Assembler.ClassFilter(), classPath);
        }

        /// <summary>
        /// FileMode.Open makes a missing archive fail instead of being created. Progress has one
        /// step per class, filtered out or not, so a completed run fills the whole range.
        /// </summary>
        public static void Preverify(string archiveFile, JavaUtils.Assembler.ClassFilter filter, string classPath)
        {
            Progress.Open();

            Progress.Write("open archive");
            Assembler.Archive z = new Assembler.Archive(archiveFile, FileMode.Open, FileAccess.ReadWrite);
            try
            {
                Progress.Write("sort");
                z.Classes.Sort();
                Progress.SetRange(z.Classes.Count);
                foreach (Assembler.ClassFile cf in z.Classes)
                {
                    Progress.Write("preverify " + cf.Name);
                    if (filter.Accepts(cf.Name))
                    {
                        // The toolkit gets the archive name, the class name and the class's path
                        // in the working folder, together with classPath.
                        Java.Microedition.Toolkit.Preverify(z.Name, cf.Name, cf.FullPathName, classPath);
                    }
                    Progress.Step();
                }
            }
            catch (Exception)
            {
                // Setting read-only before Dispose makes Close pass read-only to the handle and
                // skip copying a mirrored folder back over the source.
                z.ReadOnly = true;
                throw;
            }
            finally
            {
                Progress.Write("close archive");
                z.Dispose();
            }

            // Reached only when no exception escaped the loop.
            Progress.Close();
        }

        public static CrossReference CollectNames(JavaUtils.Assembler.Archive z, bool collectLinks)
        {
            return CollectNames(z, new JavaUtils.Assembler.ClassFilter(), collectLinks);
        }

        private static void LinkVirtualMethod(CrossReference list, XRefNode source, MethodSignature target)
        {
            LinkVirtualMethod(list, source, target.ClassName, target.MethodName, target.Signature);
        }

        /// <summary>
        /// Finds the target method or creates it as external, adding its class as external when no
        /// internal class of that name is known, then links source to it.
        /// </summary>
        private static void LinkVirtualMethod(CrossReference list, XRefNode source, string className, string itemName, string itemSignature)
        {
            XRefNode target = list.FindMethod(className, itemName, itemSignature);
            if (target == null)
            {
                if (list.FindClass(className, XRefNode.Locations.Internal) == null)
                {
                    list.AddClass(className, XRefNode.Locations.External);
                }
                target = list.Add(className, itemName, itemSignature, XRefNode.ItemKinds.Method, XRefNode.Locations.External);
            }
            list.LinkMethods(source, target);
        }

        public static CrossReference CollectNames(JavaUtils.Assembler.Archive z, JavaUtils.Assembler.ClassFilter filter, bool collectLinks)
        {
            // maybe quite longtime
            Progress.Write("Collect classes");

            CrossReference list = new CrossReference(collectLinks);

            Progress.Write("sort");
            z.Classes.Sort();
            // There are two passes with one step per class each, so the range is twice the class
            // count.
            Progress.SetRange(z.Classes.Count * 2);
            // stage 1. collect names
            // stage 2. collect links
            Java.Assembler.ASM.ClassFile classFile;
            XRefNode.ItemKinds itemKind;
            XRefNode.Locations itemLocation;
            foreach (JavaUtils.Assembler.ClassFile cf in z.Classes)
            {
                if (filter.Accepts(cf.Name))
                {
                    Progress.Write("analyze " + cf.Name);
                    classFile = cf.Code;

                    // The access attribute is searched as text, so any access string containing
                    // "interface" marks an interface.
                    if (classFile.Root.SelectSingleNode("class").Attributes["access"].Value.IndexOf("interface") >= 0)
                    {
                        list.AddInterface(cf.Name, XRefNode.Locations.Internal);
                    }
                    else
                    {
                        list.AddClass(cf.Name, XRefNode.Locations.Internal);
                    }
                    foreach (XmlNode nField in classFile.Root.SelectNodes("class/field"))
                    {
                        list.Add(cf.Name, nField.Attributes["name"].Value, nField.Attributes["desc"].Value, XRefNode.ItemKinds.Field, XRefNode.Locations.Internal);
                    }
                    // we need abstract before internal/external
                    foreach (XmlNode nMethod in classFile.Root.SelectNodes("class/method"))
                    {
                        // Flags come from substring checks on access. "abstract" gives an abstract
                        // method, and "native" makes the method external, as its body lies outside
                        // the class file. "synchronized" and "static" set the matching flags.
                        if (nMethod.Attributes["access"].Value.IndexOf("abstract") >= 0)
                        {
                            itemKind = XRefNode.ItemKinds.AbstractMethod;
                        }
                        else
                        {
                            itemKind = XRefNode.ItemKinds.Method;
                        }
                        if (nMethod.Attributes["access"].Value.IndexOf("native") >= 0)
                        {
                            itemLocation = XRefNode.Locations.External;
                        }
                        else
                        {
                            itemLocation = XRefNode.Locations.Internal;
                        }
                        XRefNode target = list.Add(cf.Name, nMethod.Attributes["name"].Value, nMethod.Attributes["desc"].Value, itemKind, itemLocation);
                        target.Trace = TraceStatus.Maybe;
                        target.IsSynchronized = (nMethod.Attributes["access"].Value.IndexOf("synchronized") >= 0);
                        target.IsStatic = (nMethod.Attributes["access"].Value.IndexOf("static") >= 0);
                    }
                }
                Progress.Step();
            }

            // The second pass runs only after every accepted class is registered, so a reference
            // to a class later in the order is still found as internal.
            foreach (JavaUtils.Assembler.ClassFile cf in z.Classes)
            {
                Progress.Write("analyze " + cf.Name);
                if (filter.Accepts(cf.Name))
                {
                    classFile = cf.Code;
                    foreach (XmlNode nInterface in classFile.Root.SelectNodes("class/interfaces/interface"))
                    {
                        if (list.FindInterface(nInterface.Attributes["name"].Value, XRefNode.Locations.Internal) == null)
                        {
                            list.AddInterface(nInterface.Attributes["name"].Value, XRefNode.Locations.External);
                        }
                    }
                    foreach (XmlNode nMethod in classFile.Root.SelectNodes("class/method"))
                    {
                        // source is looked up only when collecting links, from the entry pass one
                        // added for this method. Otherwise it stays null, and no link call is
                        // reached.
                        XRefNode source = null;
                        if (collectLinks)
                        {
                            source = list.FindMethod(cf.Name, nMethod.Attributes["name"].Value, nMethod.Attributes["desc"].Value);
                            if (source.IsSynchronized)
                            {
                                LinkVirtualMethod(list, source, Signatures.Synchronize);
                            }
                        }
                        // Declared exception classes that aren't defined internally are recorded
                        // as external classes.
                        foreach (XmlNode nException in nMethod.SelectNodes("exceptions/exception"))
                        {
                            if (list.FindClass(nException.Attributes["name"].Value, XRefNode.Locations.Internal) == null)
                            {
                                list.AddClass(nException.Attributes["name"].Value, XRefNode.Locations.External);
                            }
                        }
                        foreach (XmlNode nCode in nMethod.SelectNodes("code/*"))
                        {
                            // For any INVOKE instruction, the method is added as external if none
                            // with that owner, name and desc is known yet, and the owner class is
                            // also added as external unless it is internal. INVOKEINTERFACE
                            // targets are recorded as abstract methods.
                            if (nCode.Name.StartsWith("INVOKE"))
                            {
                                if (nCode.Name == "INVOKEINTERFACE")
                                {
                                    itemKind = XRefNode.ItemKinds.AbstractMethod;
                                }
                                else
                                {
                                    itemKind = XRefNode.ItemKinds.Method;
                                }
                                if (list.FindMethod(nCode.Attributes["owner"].Value, nCode.Attributes["name"].Value, nCode.Attributes["desc"].Value) == null)
                                {
                                    if (list.FindClass(nCode.Attributes["owner"].Value, XRefNode.Locations.Internal) == null)
                                    {
                                        list.AddClass(nCode.Attributes["owner"].Value, XRefNode.Locations.External);
                                    }
                                    list.Add(nCode.Attributes["owner"].Value, nCode.Attributes["name"].Value, nCode.Attributes["desc"].Value, itemKind, XRefNode.Locations.External);
                                }
                                // The lookup is repeated so that the link uses the entry just
                                // added when none existed before.
                                if (collectLinks)
                                {
                                    XRefNode target = list.FindMethod(nCode.Attributes["owner"].Value, nCode.Attributes["name"].Value, nCode.Attributes["desc"].Value);
                                    list.LinkMethods(source, target);
                                }
                            }
                            else if (nCode.Name == "ARRAYLENGTH")
                            {
                                if (collectLinks)
                                {
                                    LinkVirtualMethod(list, source, Signatures.ArrayLength);
                                }
                            }
                            else if (nCode.Name == "MONITORENTER")
                            {
                                if (collectLinks)
                                {
                                    LinkVirtualMethod(list, source, Signatures.Monitor);
                                }
                            }
                            else if (nCode.Name == "GETFIELD" || nCode.Name == "PUTFIELD" || nCode.Name == "GETSTATIC" || nCode.Name == "PUTSTATIC")
                            {
                                // A field that is used but not declared internally is recorded as
                                // an external field, with its owner class external unless it is
                                // internal. Unlike methods, no link is made.
                                if (list.Find(nCode.Attributes["owner"].Value, nCode.Attributes["name"].Value, nCode.Attributes["desc"].Value, XRefNode.ItemKinds.Field, XRefNode.Locations.Internal) == null)
                                {
                                    if (list.FindClass(nCode.Attributes["owner"].Value, XRefNode.Locations.Internal) == null)
                                    {
                                        list.AddClass(nCode.Attributes["owner"].Value, XRefNode.Locations.External);
                                    }
                                    list.Add(nCode.Attributes["owner"].Value, nCode.Attributes["name"].Value, nCode.Attributes["desc"].Value, XRefNode.ItemKinds.Field, XRefNode.Locations.External);
                                }
                            }
                            else if (nCode.Name == "TryCatch")
                            {
                                // A handler without a type attribute, such as a catch-all, adds
                                // nothing.
                                if (nCode.Attributes["type"] != null)
                                {
                                    if (list.FindClass(nCode.Attributes["type"].Value, XRefNode.Locations.Internal) == null)
                                    {
                                        list.AddClass(nCode.Attributes["type"].Value, XRefNode.Locations.External);
                                    }
                                }
                            }
                        }
                    }
                }
                Progress.Step();
            }
            return list;
        }
    }

}

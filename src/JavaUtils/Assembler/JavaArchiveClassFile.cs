using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Java.Assembler.ASM;

namespace JavaUtils.Assembler
{
    // Jar class list
    public class ClassFileCollection : IEnumerable<ClassFile>
    {
        Archive _archive;
        public ClassFileCollection(Archive archive)
        {
            _archive = archive;
        }

        public void Load()
        {
            _items.Clear();
            // load .class files
            string folder = _archive.Folder;
            string[] raw = Directory.GetFiles(folder, "*.class", SearchOption.AllDirectories);
            foreach (string fileName in raw)
            {
                _items.Add(new ClassFile(_archive, fileName));
            }
        }

        public void Save()
        {
            // Only classes that are both modified and loaded get compiled; see ClassFile.Save.
            foreach (ClassFile cf in this)
            {
                cf.Save();
            }
        }

        private List<ClassFile> _items = new List<ClassFile>();
        public int Count
        {
            get { return _items.Count; }
        }

        public ClassFile this[int index]
        {
            get { return _items[index]; }
        }

        public IEnumerator<ClassFile> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        private class CompareByName : Comparer<ClassFile>
        {
            public override int Compare(ClassFile x, ClassFile y)
            {
                // Culture-aware, case-sensitive comparison of class names.
                return string.Compare(x.Name, y.Name, false);
            }
        }

        public void Sort()
        {
            _items.Sort(new CompareByName());
        }

        /// <summary>
        /// Parses the code into a new class with its own file. An existing class of the same name
        /// is taken out of the list and marked unmodified, so that object no longer compiles on
        /// Save. It is removed directly rather than through Remove, so its file is not deleted.
        /// </summary>
        public ClassFile AddClass(string code)
        {
            ClassFile cf = ClassFile.CreateFromCode(_archive, code);

            ClassFile del = null;
            // check duplicate
            foreach (ClassFile x in this)
            {
                if (x.Name == cf.Name)
                {
                    del = x;
                    break;
                }
            }
            if (del != null)
            {
                del.Modified = false;
                _items.Remove(del);
            }

            _items.Add(cf);
            return cf;
        }

        /// <summary>
        /// Each element child of the root is added as one class through AddClass, in document
        /// order, and text and comment nodes are skipped. If two elements declare the same class,
        /// the later one replaces the earlier in the collection, yet both appear in the returned
        /// array.
        /// </summary>
        public ClassFile[] AddClasses(string code)
        {
            List<ClassFile> items = new List<ClassFile>();

            XmlDocument xml = new XmlDocument();
            xml.LoadXml(code);
            foreach (XmlNode node in xml.DocumentElement.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    items.Add(AddClass(node.OuterXml));
                }
            }
            ClassFile[] result = new ClassFile[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                result[i] = items[i];
            }
            return result;
        }

        /// <summary>
        /// Removing index 0 until the list is empty deletes each class's file in turn.
        /// </summary>
        public void RemoveAll()
        {
            while (this.Count > 0)
            {
                RemoveAt(0);
            }
        }

        public void RemoveAt(int index)
        {
            Remove(_items[index]);
        }

        /// <summary>
        /// The file is deleted only when the item was in the list. An unknown item returns false
        /// and touches nothing.
        /// </summary>
        public bool Remove(ClassFile item)
        {
            if (_items.Remove(item))
            {
                item.Delete(false);
                return true;
            }
            return false;
        }
    }

    public class MethodDescriptor
    {
        public string Class;
        public string Name;
        public string DataType;
        public string[] Arguments;

        /// <summary>
        /// Maps the four wrapper names to their primitive names. Any other name, including other
        /// wrappers, gives null.
        /// </summary>
        public static string GetUnBoxedDataType(string dataType)
        {
            switch (dataType)
            {
                case "java.lang.Integer": return "int";
                case "java.lang.Float": return "float";
                case "java.lang.Long": return "long";
                case "java.lang.Double": return "double";
            }
            return null;
        }

        /// <summary>
        /// null, empty and "void" map to None. byte, char, short and boolean share Integer, as the
        /// JVM holds them as int. Any unlisted name, such as a class or array type, is a Reference.
        /// </summary>
        public static StorageClass GetStorageClass(string dataType)
        {
            if (string.IsNullOrEmpty(dataType))
            {
                return StorageClass.None;
            }
            switch (dataType)
            {
                case "void": return StorageClass.None;
                case "int":
                case "byte":
                case "char":
                case "short":
                case "boolean": return StorageClass.Integer;
                case "float": return StorageClass.Float;
                case "long": return StorageClass.Long;
                case "double": return StorageClass.Double;
            }
            return StorageClass.Reference;
        }

        /// <summary>
        /// Gives JVM slot counts: long and double take two, None takes zero, and the rest take one.
        /// For example "double" → Double → 2.
        /// </summary>
        public static int GetStorageSize(StorageClass dataType)
        {
            switch (dataType)
            {
                case StorageClass.None: return 0;
                case StorageClass.Reference: return 1;
                case StorageClass.Float: return 1;
                case StorageClass.Integer: return 1;
                case StorageClass.Long: return 2;
                case StorageClass.Double: return 2;
            }
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gives the prefix of typed JVM opcodes. "int" → Integer → "I" for IRETURN, a class name →
        /// "A" for ARETURN, and "void" → "" for plain RETURN. A value outside these cases throws
        /// NotImplementedException.
        /// </summary>
        public static string GetInstructionCategory(StorageClass dataType)
        {
            switch (dataType)
            {
                case StorageClass.None: return "";
                case StorageClass.Reference: return "A";
                case StorageClass.Float: return "F";
                case StorageClass.Integer: return "I";
                case StorageClass.Long: return "L";
                case StorageClass.Double: return "D";
            }
            throw new NotImplementedException();
        }

        public static string GetInstructionCategory(string dataType)
        {
            return GetInstructionCategory(GetStorageClass(dataType));
        }

        public static int GetStorageSize(string dataType)
        {
            return GetStorageSize(GetStorageClass(dataType));
        }

        /// <summary>
        /// Converts the return and argument types of a separate signature into Java type names and
        /// keeps the class and method names as given.
        /// </summary>
        public MethodDescriptor(string className, string methodName, string methodSignature)
        {
            Class = className;
            Name = methodName;
            Java.Assembler.MethodSignature signature = new Java.Assembler.MethodSignature(methodSignature, Java.Assembler.DescriptorLanguage.Java);
            DataType = signature.DataType.ConvertTo(Java.Assembler.DescriptorLanguage.Java);
            Arguments = new string[signature.Arguments.Length];
            for (int i = 0; i < Arguments.Length; i++)
            {
                Arguments[i] = signature.Arguments[i].ConvertTo(Java.Assembler.DescriptorLanguage.Java);
            }
        }

        /// <summary>
        /// Parses a full descriptor. Class stays null when the descriptor carries no class.
        /// </summary>
        public MethodDescriptor(string descriptor)
        {
            Java.Assembler.MethodDescriptor raw = new Java.Assembler.MethodDescriptor(descriptor, Java.Assembler.DescriptorLanguage.Java);
            if (raw.Class != null)
            {
                Class = raw.Class.ConvertTo(Java.Assembler.DescriptorLanguage.Java);
            }
            Name = raw.Name;
            DataType = raw.DataType.ConvertTo(Java.Assembler.DescriptorLanguage.Java);
            Arguments = new string[raw.Arguments.Length];
            for (int i = 0; i < Arguments.Length; i++)
            {
                Arguments[i] = raw.Arguments[i].ConvertTo(Java.Assembler.DescriptorLanguage.Java);
            }
        }
    }

    // Java class file in the Jar
    public class ClassFile
    {
        Archive _archive;
        string _temporaryFileName;
        Java.Assembler.ASM.ClassFile _code;

        /// <summary>
        /// Callers that change Code must set this themselves, since reading or editing Code does
        /// not set it. Save compiles only when it is true.
        /// </summary>
        bool _modified;
        public bool Modified
        {
            get { return _modified; }
            set { _modified = value; }
        }

        /// <summary>
        /// With includingSynonyms the extension becomes ".*", so "a\B.class" becomes "a\B.*" and
        /// every file named B in folder a is deleted. Without it only the class file goes.
        /// Afterwards the object is detached from its archive and must not be used.
        /// </summary>
        public void Delete(bool includingSynonyms)
        {
            string compressedName = _archive.TemporaryNameToCompressedName(_temporaryFileName);
            if (includingSynonyms)
            {
                compressedName = Path.ChangeExtension(compressedName, ".*");
            }
            _archive.DeleteFiles(compressedName, includingSynonyms);
            this.Modified = false;
            _archive = null;
        }

        protected void Load()
        {
            if (_code == null)
            {
                _code = new Java.Assembler.ASM.ClassFile(_archive.Compiler.Decompile(_temporaryFileName));
            }
        }

        public void Save()
        {
            if (Modified && _code != null)
            {
                _archive.Compiler.Compile(_code.ToString(), _temporaryFileName);
                _code = null;
                _name = null;
                this.Modified = false;
            }
        }

        public Java.Assembler.ASM.ClassFile Code
        {
            get
            {
                Load();
                return _code;
            }
        }

        private ClassFile(Archive archive)
        {
            _archive = archive;
        }

        // built from .class file
        public ClassFile(Archive archive, string temporaryFileName)
        {
            _archive = archive;
            _temporaryFileName = temporaryFileName;
        }

        public static ClassFile CreateFromCode(Archive archive, string code)
        {
            ClassFile cf = new ClassFile(archive);
            cf._code = new Java.Assembler.ASM.ClassFile(code);
            // The file name comes from the parsed class name with dots turned into backslashes, so
            // "com.a.B" gets "com\a\B.class". The class is marked modified so that Save writes the
            // file.
            cf._temporaryFileName = archive.CreateFile(cf.Name.Replace(".", "\\") + ".class");
            cf.Modified = true;
            return cf;
        }

        XmlNode AppendNode(XmlNode parent, string nodeName, string[] attributes)
        {
            XmlNode node = Java.Assembler.ASM.ClassFile.CreateNode(parent, nodeName, attributes);
            parent.AppendChild(node);
            return node;
        }

        XmlNode AppendNode(XmlNode parent, string nodeName)
        {
            XmlNode node = Java.Assembler.ASM.ClassFile.CreateNode(parent, nodeName);
            parent.AppendChild(node);
            return node;
        }

        /// <summary>
        /// Appends a method with an exceptions list and a body that holds only a return matching
        /// the signature's return type, such as IRETURN for int or RETURN for void. It also adds
        /// zero maxStack and maxLocals. The class node is found under Code.Root, so this loads the
        /// code first.
        /// </summary>
        public XmlNode AddMethod(string name, string access, string signature, string[] exceptions)
        {
            XmlNode root = Code.Root.SelectSingleNode("class");
            XmlNode me = AppendNode(root, "method", new string[] { "access", access, "name", name, "desc", signature });
            XmlNode ex = AppendNode(me, "exceptions");
            if (exceptions != null)
            {
                foreach (string item in exceptions)
                {
                    AppendNode(ex, "exception", new string[] { "name", item });
                }
            }
            XmlNode code = AppendNode(me, "code");
            MethodDescriptor md = new MethodDescriptor(signature);
            AppendNode(code, MethodDescriptor.GetInstructionCategory(md.DataType) + "RETURN");
            AppendNode(code, "Max", new string[] { "maxStack", "0", "maxLocals", "0" });

            Modified = true;
            return me;
        }

        public string FileName
        {
            get { return _archive.TemporaryNameToCompressedName(_temporaryFileName); }
        }

        public string FullPathName
        {
            get { return _temporaryFileName; }
        }

        /// <summary>
        /// False when the name can't be read, since Name then returns an empty string.
        /// </summary>
        public bool IsValid { get { return !string.IsNullOrEmpty(Name); } }

        string _name;
        public string Name
        {
            get
            {
                // Loaded code is read on every call, so a rename in the code shows up at once.
                if (_code != null)
                {
                    return Code.Root.SelectSingleNode("class").Attributes["name"].Value;
                }
                if (string.IsNullOrEmpty(_name))
                {
                    // The name is read from the class file and cached. On failure "" is returned
                    // without caching, so the next call tries again.
                    try
                    {
                        _name = Java.Assembler.ClassFile.GetClassName(_temporaryFileName);
                    }
                    catch (Exception) { return ""; }
                }
                return _name;
            }
        }
    }
}

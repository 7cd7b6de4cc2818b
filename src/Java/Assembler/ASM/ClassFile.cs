using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace Java.Assembler.ASM
{
    public class ClassFile
    {
        /// <summary>
        /// The parsed document that every pass mutates in place; Root, the visitors and ToString
        /// all read this same instance.
        /// </summary>
        private XmlDocument _document;

        /// <summary>
        /// After the constructor the document element is always named "classes", whether or not the
        /// input text had that root.
        /// </summary>
        public XmlNode Root
        {
            get { return _document.DocumentElement; }
        }

        public ClassFile(string code)
        {
            _document = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities referenced by the
            // input.
            _document.XmlResolver = null;
            _document.LoadXml(code);
            // A lone class element such as "<class name=\"A\">…</class>" is parsed again as
            // "<classes><class name=\"A\">…</class></classes>", so later passes and ToString(true)
            // always see one uniform wrapper.
            if (Root.Name != "classes")
                _document.LoadXml("<classes>" + code + "</classes>");
        }

        /// <summary>
        /// The node must have a parent; a detached node has a null ParentNode and the call throws
        /// NullReferenceException.
        /// </summary>
        protected static void Remove(XmlNode node)
        {
            node.ParentNode.RemoveChild(node);
        }

        protected static void Replace(XmlNode oldNode, XmlNode newNode)
        {
            oldNode.ParentNode.ReplaceChild(newNode, oldNode);
        }

        /// <summary>
        /// The template is used only for its OwnerDocument, so the new element belongs to the same
        /// document and can be inserted there; it is returned detached, with no parent yet.
        /// </summary>
        public static XmlNode CreateNode(XmlNode template, string nodeName)
        {
            return template.OwnerDocument.CreateElement(nodeName);
        }

        /// <summary>
        /// Attributes come as flat name/value pairs, so the array must have an even length:
        /// {"cst","5","desc","java.lang.Integer"} yields cst="5" desc="java.lang.Integer". A null
        /// array gives a bare element.
        /// </summary>
        public static XmlNode CreateNode(XmlNode template, string nodeName, string[] attributes)
        {
            XmlNode result = CreateNode(template, nodeName);

            if (attributes != null)
                for (int i = 0; i < attributes.Length; i += 2)
                {
                    XmlAttribute attribute = template.OwnerDocument.CreateAttribute(attributes[i]);
                    attribute.Value = attributes[i + 1];
                    result.Attributes.Append(attribute);
                }

            return result;
        }

        /// <summary>
        /// Trailing CR and LF characters are trimmed before the comment node is created; value must
        /// not be null.
        /// </summary>
        public static XmlNode CreateCommentNode(XmlNode template, string value)
        {
            return template.OwnerDocument.CreateComment(value.TrimEnd('\r', '\n'));
        }

        /// <summary>
        /// The replacement is a bare element, so the old node's attributes and children are dropped
        /// with it.
        /// </summary>
        protected static void Replace(XmlNode oldNode, string newNodeName)
        {
            Replace(oldNode, CreateNode(oldNode, newNodeName));
        }

        protected static void Replace(XmlNode oldNode, string newNodeName, string[] newAttributes)
        {
            Replace(oldNode, CreateNode(oldNode, newNodeName, newAttributes));

        }

        /// <summary>
        /// Removes every comment node it is shown; Encode runs it over the whole document before
        /// the Encoder pass.
        /// </summary>
        class CommentStripper : XmlNodeVisitor
        {
            public override void BeginVisit(XmlNode node)
            {
                if (node.NodeType == XmlNodeType.Comment)
                    Remove(node);
            }
        }

        /// <summary>
        /// Shared base for the decode, encode and rename passes. Visit classifies each attribute by
        /// its element and attribute name and routes the value to one Convert hook, and every hook
        /// defaults to returning the value unchanged.
        /// </summary>
        class Visitor : XmlNodeVisitor
        {
            /// <summary>
            /// Maps each operand-free constant instruction to the cst value and desc type its LDC
            /// form carries. The Decoder uses it from instruction to LDC; the Encoder uses it back
            /// by exact string match on both fields, so cst "0.0" with java.lang.Float becomes
            /// FCONST_0 but cst "0" with that type does not.
            /// </summary>
            protected static Const[] Consts = new Const[]
            {
                new Const("ICONST_M1", "-1", "java.lang.Integer"),
                new Const("ICONST_0", "0", "java.lang.Integer"),
                new Const("ICONST_1", "1", "java.lang.Integer"),
                new Const("ICONST_2", "2", "java.lang.Integer"),
                new Const("ICONST_3", "3", "java.lang.Integer"),
                new Const("ICONST_4", "4", "java.lang.Integer"),
                new Const("ICONST_5", "5", "java.lang.Integer"),
                new Const("LCONST_0", "0", "java.lang.Long"),
                new Const("LCONST_1", "1", "java.lang.Long"),
                new Const("DCONST_0", "0.0", "java.lang.Double"),
                new Const("DCONST_1", "1.0", "java.lang.Double"),
                new Const("FCONST_0", "0.0", "java.lang.Float"),
                new Const("FCONST_1", "1.0", "java.lang.Float"),
                new Const("FCONST_2", "2.0", "java.lang.Float"),
                new Const("ACONST_NULL", "null", "java.lang.Object")
            };

            /// <summary>
            /// One row of the constant table: instruction name, literal text and boxed Java type
            /// name.
            /// </summary>
            protected struct Const
            {
                public string Instruction;
                public string Value;
                public string Type;

                public Const(string instruction, string value, string type)
                {
                    Instruction = instruction;
                    Value = value;
                    Type = type;
                }
            }

            private const string ClassNameKeys = ";" +
                "/ANEWARRAY/@desc;" +
                "/CHECKCAST/@desc;" +
                "/class/@name;" +
                "/class/@parent;" +
                "/exception/@name;" +
                "/GETFIELD/@owner;" +
                "/GETSTATIC/@owner;" +
                "/innerclass/@innerName;" +
                "/innerclass/@name;" +
                "/innerclass/@outerName;" +
                "/INSTANCEOF/@desc;" +
                "/interface/@name;" +
                "/INVOKEINTERFACE/@owner;" +
                "/INVOKESPECIAL/@owner;" +
                "/INVOKESTATIC/@owner;" +
                "/INVOKEVIRTUAL/@owner;" +
                "/NEW/@desc;" +
                "/PUTFIELD/@owner;" +
                "/PUTSTATIC/@owner;" +
                "/TryCatch/@type;";

            private const string FieldNameKeys = ";" +
                "/field/@name;" +
                "/GETFIELD/@name;" +
                "/GETSTATIC/@name;" +
                "/PUTFIELD/@name;" +
                "/PUTSTATIC/@name;";
            
            private const string MethodNameKeys = ";" +
                "/INVOKEINTERFACE/@name;" +
                "/INVOKESPECIAL/@name;" +
                "/INVOKESTATIC/@name;" +
                "/INVOKEVIRTUAL/@name;" +
                "/method/@name;";

            private const string MethodSignatureKeys = ";" +
                "/INVOKEINTERFACE/@desc;" +
                "/INVOKESPECIAL/@desc;" +
                "/INVOKESTATIC/@desc;" +
                "/INVOKEVIRTUAL/@desc;" +
                "/method/@desc;";

            private const string TypeDescriptorKeys = ";" +
                "/field/@desc;" +
                "/GETFIELD/@desc;" +
                "/GETSTATIC/@desc;" +
                "/LDC/@desc;" +
                "/LocalVar/@desc;" +
                "/MULTIANEWARRAY/@desc;" +
                "/PUTFIELD/@desc;" +
                "/PUTSTATIC/@desc;";

            private const string TrimKeys = ";" +
                "/class/@access;" +
                "/field/@access;" +
                "/innerclass/@access;" +
                "/method/@access;";

            /// <summary>
            /// Selects the Convert hook Visit calls; Trim is handled inline without a hook.
            /// </summary>
            public enum AttributeKind
            {
                Other = 0,
                MethodSignature = 1,
                TypeDescriptor = 2,
                ClassName = 3,
                FieldName = 4,
                MethodName = 5,
                Trim = 6
            };

            protected static AttributeKind GetKind(XmlNode node, XmlAttribute attribute)
            {
                string key = ";/" + node.Name + "/@" + attribute.Name + ";";

                if (MethodSignatureKeys.IndexOf(key) >= 0)
                    return AttributeKind.MethodSignature;

                if (TypeDescriptorKeys.IndexOf(key) >= 0)
                    return AttributeKind.TypeDescriptor;

                if (ClassNameKeys.IndexOf(key) >= 0)
                    return AttributeKind.ClassName;

                if (FieldNameKeys.IndexOf(key) >= 0)
                    return AttributeKind.FieldName;

                if (MethodNameKeys.IndexOf(key) >= 0)
                    return AttributeKind.MethodName;

                if (TrimKeys.IndexOf(key) >= 0)
                    return AttributeKind.Trim;

                return AttributeKind.Other;
            }

            /// <summary>
            /// The identity hooks. Subclasses override only what they need; none of the passes here
            /// override ConvertFieldName or ConvertMethodName, so field and method names pass
            /// through unchanged.
            /// </summary>
            protected virtual string ConvertText(string value)
            {
                return value;
            }

            protected virtual string ConvertMethodSignature(string value)
            {
                return value;
            }

            protected virtual string ConvertTypeDescriptor(string value)
            {
                return value;
            }

            protected virtual string ConvertClassName(string value)
            {
                return value;
            }

            protected virtual string ConvertFieldName(string value)
            {
                return value;
            }

            protected virtual string ConvertMethodName(string value)
            {
                return value;
            }

            /// <summary>
            /// Writes the hook's result back into the attribute. Trim kinds, the access attributes
            /// of class, field, innerclass and method, only lose surrounding whitespace. The
            /// default branch throws for any enum value outside the listed cases.
            /// </summary>
            public override void Visit(XmlNode node, XmlAttribute attribute)
            {
                switch (GetKind(node, attribute))
                {
                    case AttributeKind.Other:
                        attribute.Value = ConvertText(attribute.Value);
                        break;

                    case AttributeKind.MethodSignature:
                        attribute.Value = ConvertMethodSignature(attribute.Value);
                        break;

                    case AttributeKind.TypeDescriptor:
                        attribute.Value = ConvertTypeDescriptor(attribute.Value);
                        break;

                    case AttributeKind.ClassName:
                        attribute.Value = ConvertClassName(attribute.Value);
                        break;

                    case AttributeKind.FieldName:
                        attribute.Value = ConvertFieldName(attribute.Value);
                        break;

                    case AttributeKind.MethodName:
                        attribute.Value = ConvertMethodName(attribute.Value);
                        break;

                    case AttributeKind.Trim:
                        attribute.Value = attribute.Value.Trim();
                        break;

                    default:
                        throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Turns ASM's class-file form into the editable form; Encoder reverses each change.
        /// </summary>
        class Decoder : Visitor
        {
            private string _constInstructions;

            /// <summary>
            /// Frame and Max elements are removed outright, but exceptions and interfaces only when
            /// empty. Encoder adds empty lists back at the front and appends a Max with zeros.
            /// </summary>
            public override void BeginVisit(XmlNode node)
            {
                if (node.Name == "frame")
                {
                    Remove(node);
                }
                else if (node.Name == "exceptions" && !node.HasChildNodes)
                {
                    Remove(node);
                }
                else if (node.Name == "interfaces" && !node.HasChildNodes)
                {
                    Remove(node);
                }
                else if (node.Name == "Max")
                {
                    Remove(node);
                }
            }

            /// <summary>
            /// Built once on first use as ";BIPUSH;SIPUSH;ICONST_M1;…;ACONST_NULL;", so EndVisit
            /// can test membership with a single IndexOf on ";name;".
            /// </summary>
            private string ConstInstructions
            {
                get
                {
                    if (_constInstructions == null)
                    {
                        _constInstructions = ";BIPUSH;SIPUSH;";
                        for (int i = 0; i < Consts.Length; i++)
                            _constInstructions += Consts[i].Instruction + ";";
                    }
                    return _constInstructions;
                }
            }

            /// <summary>
            /// Replaces each constant-push instruction with an equivalent LDC. BIPUSH value="100"
            /// becomes LDC cst="100" desc="java.lang.Integer", and ICONST_M1 becomes cst="-1" with
            /// the Integer type. BIPUSH and SIPUSH must carry a value attribute.
            /// </summary>
            public override void EndVisit(XmlNode node)
            {
                if (ConstInstructions.IndexOf(";" + node.Name + ";") >= 0)
                {
                    if (node.Name == "BIPUSH" || node.Name == "SIPUSH")
                        Replace(node, "LDC", new string[]{
                                "cst", node.Attributes["value"].Value,
                                "desc", "java.lang.Integer" });
                    else
                        for (int i = 0; i < Consts.Length; i++)
                            if (Consts[i].Instruction == node.Name)
                            {
                                Replace(node, "LDC", new string[]{
                                        "cst", Consts[i].Value,
                                        "desc", Consts[i].Type });
                                break;
                            }
                }
            }

            protected override string ConvertText(string value)
            {
                StringBuilder result = new StringBuilder();

                int index = 0;
                while (index < value.Length)
                {
                    // Two-character lookahead needs at least two characters left; the final single
                    // character is appended and the loop ends there.
                    if (index < value.Length - 1)
                        switch (value.Substring(index, 2))
                        {
                            case "\\\\":
                            case "\\n":
                            case "\\r":
                            case "\\t":
                                result.Append(value.Substring(index, 2));
                                index += 2;
                                break;

                            case "\\u":
                                int charCode = int.Parse(value.Substring(index + 2, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                                if (charCode <= 127)
                                {
                                    char c = Convert.ToChar(charCode);
                                    switch (c)
                                    {
                                        case '\n':
                                            result.Append("\\n");
                                            break;
                                        case '\r':
                                            result.Append("\\r");
                                            break;
                                        case '\t':
                                            result.Append("\\t");
                                            break;
                                        case '\\':
                                            result.Append("\\\\");
                                            break;
                                        default:
                                            if (charCode >= 32)
                                                result.Append(c);
                                            else
                                                result.Append(value.Substring(index, 6));
                                            break;
                                    }
                                }
                                else
                                    result.Append(value.Substring(index, 6));
                                index += 6;
                                break;

                            default:
                                result.Append(value[index]);
                                index++;
                                break;
                        }
                    else
                    {
                        result.Append(value[index]);
                        break;
                    }
                }
                return result.ToString();
            }

            /// <summary>
            /// The three converters below map class-file notation to Java notation through the
            /// descriptor classes and are undone by the Encoder's matching overrides.
            /// </summary>
            protected override string ConvertMethodSignature(string value)
            {
                return MethodSignature.Convert(value, DescriptorLanguage.ClassFile, DescriptorLanguage.Java);
            }

            protected override string ConvertTypeDescriptor(string value)
            {
                return TypeDescriptor.Convert(value, DescriptorLanguage.ClassFile, DescriptorLanguage.Java);
            }

            protected override string ConvertClassName(string value)
            {
                return ClassDescriptor.Convert(value, DescriptorLanguage.ClassFile, DescriptorLanguage.Java);
            }
        }

        /// <summary>
        /// Turns the editable form back into what the ASM processor reads. BeginVisit restores
        /// structure, EndVisit adds Max, and the hooks convert text and descriptors.
        /// </summary>
        class Encoder : Visitor
        {
            private static void Encode(StringBuilder buffer, char value)
            {
                buffer.Append(@"\u" + Convert.ToInt32(value).ToString("x4"));
            }

            /// <summary>
            /// Set in BeginVisit when a code element begins and cleared when a Max element begins;
            /// EndVisit of code reads it to decide whether to append a Max.
            /// </summary>
            private bool maxMissing;

            /// <summary>
            /// Only the first child is checked. When that child has another name, or there are no
            /// children, an empty element of the requested name is prepended.
            /// </summary>
            private static void AddChildIfMissing(XmlNode node, string childName)
            {
                if (!node.HasChildNodes || node.FirstChild.Name != childName)
                    node.PrependChild(CreateNode(node, childName));
            }

            /// <summary>
            /// A code element with no Max seen gets Max maxStack="0" maxLocals="0" appended.
            /// </summary>
            public override void EndVisit(XmlNode node)
            {
                if (node.Name == "code" && maxMissing)
                    node.AppendChild(CreateNode(node, "Max", new string[] 
                    { 
                        "maxStack", "0",
                        "maxLocals", "0"
                    }));
                
                base.EndVisit(node);
            }

            /// <summary>
            /// LDC is narrowed to the shortest form. An exact table match wins first: cst "5" with
            /// Integer becomes ICONST_5. Other Integer values go to BIPUSH within -128..127 ("100")
            /// or SIPUSH within -32768..32767 ("1000"). Larger values such as "100000", non-numeric
            /// text and other types stay LDC.
            /// </summary>
            public override void BeginVisit(XmlNode node)
            {
                if (node.Name == "class")
                    AddChildIfMissing(node, "interfaces");
                else if (node.Name == "method")
                    AddChildIfMissing(node, "exceptions");
                else if (node.Name == "Max")
                    maxMissing = false;
                else if (node.Name == "code")
                    maxMissing = true;
                else if (node.Name == "LDC")
                {
                    // Every LDC must carry cst and desc; a missing attribute yields null here and
                    // reading Value throws NullReferenceException.
                    string cst = node.Attributes["cst"].Value;
                    string type = node.Attributes["desc"].Value;

                    for (int i = 0; i < Consts.Length; i++)
                        if (Consts[i].Value == cst && Consts[i].Type == type)
                        {
                            Replace(node, Consts[i].Instruction);
                            return;
                        }

                    int intValue;
                    if (type == "java.lang.Integer" && int.TryParse(cst, out intValue))
                        if (intValue >= sbyte.MinValue && intValue <= sbyte.MaxValue)
                            Replace(node, "BIPUSH", new string[]
                            {
                                "value", cst
                            });
                        else
                            if (intValue >= short.MinValue && intValue <= short.MaxValue)
                                Replace(node, "SIPUSH", new string[]
                                {
                                    "value", cst
                                });
                }
            }

            protected override string ConvertText(string value)
            {
                StringBuilder result = new StringBuilder();

                int index = 0;
                while (index < value.Length)
                {
                    char c = value[index];
                    if (c == '\\')
                    {
                        char escaped = value[index + 1];
                        index += 2;
                        switch (escaped)
                        {
                            case '\\':
                                result.Append(@"\\");
                                break;

                            case 'u':
                                result.Append(value.Substring(index - 2, 6));
                                index += 4;
                                break;

                            case 'n':
                                Encode(result, '\n');
                                break;

                            case 'r':
                                Encode(result, '\r');
                                break;

                            case 't':
                                Encode(result, '\t');
                                break;

                            default:
                                throw new FormatException();
                        }
                    }
                    else
                    {
                        result.Append(value[index]);
                        index++;
                    }
                }

                return result.ToString();
            }

            /// <summary>
            /// The three converters below map Java notation back to class-file notation, mirroring
            /// the Decoder's overrides.
            /// </summary>
            protected override string ConvertMethodSignature(string value)
            {
                return MethodSignature.Convert(value, DescriptorLanguage.Java, DescriptorLanguage.ClassFile);
            }

            protected override string ConvertTypeDescriptor(string value)
            {
                return TypeDescriptor.Convert(value, DescriptorLanguage.Java, DescriptorLanguage.ClassFile);
            }

            protected override string ConvertClassName(string value)
            {
                return ClassDescriptor.Convert(value, DescriptorLanguage.Java, DescriptorLanguage.ClassFile);
            }
        }

        /// <summary>
        /// Renames a class in method signatures, type descriptors and class-name attributes only.
        /// Other text, field names and method names go through the identity hooks untouched.
        /// </summary>
        class ClassRenamer : Visitor
        {
            private string _oldName;
            private string _newName;

            public ClassRenamer(string oldName, string newName)
            {
                _oldName = oldName;
                _newName = newName;
            }

            /// <summary>
            /// Positions before the start or past the end count as separators, so a name at either
            /// end of the value can match.
            /// </summary>
            private static bool IsSeparator(string value, int index)
            {
                if (index < 0 || index >= value.Length)
                    return true;

                // Space, $, parentheses, comma and brackets bound a name in the Java notation; '.'
                // is not included, so a package-qualified name only matches as a whole.
                const string separators = " $(),[]";
                foreach (char item in separators)
                    if (value[index] == item)
                        return true;
                return false;
            }

            /// <summary>
            /// Finds the next occurrence at or after offset. If it is bounded by separators it is
            /// replaced and scanning resumes after it; if not, one character is copied and the
            /// search repeats from the next position. With old "A" and new "B": "(A,A[])" gives
            /// "(B,B[])", "Outer$A" gives "Outer$B", and "AB" or "x.A" stay unchanged.
            /// </summary>
            private string Rename(string value)
            {
                StringBuilder result = new StringBuilder();
                int offset = 0;    
                while (offset < value.Length)
                {
                    int nameOffset = value.IndexOf(_oldName, offset);
                    if (nameOffset < 0)
                    {
                        result.Append(value.Substring(offset));
                        break;
                    }
                    else 
                    {
                        int separatorOffset = nameOffset - 1;
                        int afterOffset = nameOffset + _oldName.Length;

                        if (IsSeparator(value, separatorOffset) && IsSeparator(value, afterOffset))
                        {
                            result.Append(value.Substring(offset, nameOffset - offset));
                            result.Append(_newName);
                            offset = afterOffset;
                            continue;
                        }
                        else
                        {
                            result.Append(value[offset]);
                            offset++;
                        }
                    }
                }
                
                return result.ToString();
            }

            protected override string ConvertMethodSignature(string value)
            {
                return Rename(value);
            }

            protected override string ConvertTypeDescriptor(string value)
            {
                return Rename(value);
            }

            protected override string ConvertClassName(string value)
            {
                return Rename(value);
            }
        }

        /// <summary>
        /// One Decoder walk over the whole document.
        /// </summary>
        public void Decode()
        {
            var decoder = new Decoder();
            decoder.Walk(_document);
        }

        /// <summary>
        /// Comments are removed in a separate walk first, so the encoded document carries none.
        /// </summary>
        public void Encode()
        {
            CommentStripper commentStripper = new CommentStripper();
            commentStripper.Walk(_document);            

            Encoder encoder = new Encoder();
            encoder.Walk(_document);
        }

        /// <summary>
        /// One walk renaming whole-token occurrences of oldName to newName.
        /// </summary>
        public void RenameClass(string oldName, string newName)
        {
            ClassRenamer renamer = new ClassRenamer(oldName, newName);
            renamer.Walk(_document);
        }

        /// <summary>
        /// Collapses empty elements "&lt;x&gt;&lt;/x&gt;" to "&lt;x/&gt;" and "&lt;x /&gt;" to
        /// "&lt;x/&gt;", line by line. Splitting on CRLF relies on ToString setting the writer's
        /// NewLineChars to CRLF.
        /// </summary>
        private static string RemoveEndTags(string lines)
        {
            StringBuilder sb = new StringBuilder();
            int offset = 0;
            while (offset < lines.Length)
            {
                string line;

                int index = lines.IndexOf("\r\n", offset);
                if (index < 0)
                {
                    line = lines.Substring(offset);
                    offset = lines.Length;
                }
                else
                {
                    line = lines.Substring(offset, index - offset);
                    offset = index + 2;
                }                   

                // Everything on the line from "></" onward is dropped before "/>" is added, so
                // this assumes the empty element's end tag closes the line.
                index = line.IndexOf("></");
                if (index >= 0)
                    line = line.Substring(0, index) + "/>";
                else if (line.EndsWith(" />"))
                    line = line.Substring(0, line.Length - 3) + "/>";

                // AppendLine ends every line, including the last, with Environment.NewLine rather
                // than the CRLF the writer used.
                sb.AppendLine(line);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes indented XML without a declaration and with CRLF line breaks, then passes the
        /// text through RemoveEndTags. With excludeHeader set, the classes wrapper is left out and
        /// only its children are written.
        /// </summary>
        public string ToString(bool excludeHeader)
        {
            StringBuilder result = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            settings.Indent = true;
            settings.Encoding = Encoding.Unicode;
            settings.NewLineChars = "\r\n";
            // The children of the root are written as a fragment, since there may be several.
            if (excludeHeader)
                settings.ConformanceLevel = ConformanceLevel.Fragment;
            XmlWriter writer = XmlWriter.Create(result, settings);
            try
            {
                if (excludeHeader)
                    foreach (XmlNode node in _document.DocumentElement.ChildNodes)
                        node.WriteTo(writer);
                else
                    _document.Save(writer);
            }
            finally
            {
                // Closing flushes buffered output into result; reading the StringBuilder before
                // this could miss the tail.
                writer.Close();
            }
            return RemoveEndTags(result.ToString());
        }

        public override string ToString()
        {
            return ToString(false);
        }

        /// <summary>
        /// Parses the signature in the given notation, copies its return type and arguments into a
        /// MethodDescriptor together with the class and method name, and renders the whole
        /// descriptor back in that same notation.
        /// </summary>
        protected static string GetMethodDescriptor(string className,
            string methodName, string methodSignature, DescriptorLanguage language)
        {
            MethodSignature signature = new MethodSignature(methodSignature, language);
            MethodDescriptor descriptor = new MethodDescriptor();
            descriptor.DataType = signature.DataType;
            descriptor.Arguments = signature.Arguments;
            descriptor.Class = new ClassDescriptor(className, language);
            descriptor.Name = methodName;
            return descriptor.ConvertTo(language);
        }

        /// <summary>
        /// Same as the overload above, with every input and the result in Java notation.
        /// </summary>
        public static string GetMethodDescriptor(string className, string methodName, string methodSignature)
        {
            return GetMethodDescriptor(className, methodName, methodSignature, DescriptorLanguage.Java);
        }
    }
}

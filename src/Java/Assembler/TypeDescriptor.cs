using System;
using System.Collections.Generic;

namespace Java.Assembler
{
    public class TypeDescriptor : Descriptor
    {
        #region public static members

        public static string Convert(string descriptor, DescriptorLanguage from, DescriptorLanguage to)
        {
            TypeDescriptor type = new TypeDescriptor(ref descriptor, from);
            // Convert accepts exactly one type; trailing text raises ArgumentException.
            if (!string.IsNullOrEmpty(descriptor)) throw new ArgumentException();
            return type.ConvertTo(to);
        }

        public static string GetJavaDescriptorToken(ref string descriptor)
        {
            while (true)
            {
                // Leading spaces are skipped; empty or all-space input returns null.
                if (string.IsNullOrEmpty(descriptor))
                {
                    return null;
                }
                char c = descriptor[0];
                if (c != ' ')
                {
                    break;
                }
                descriptor = descriptor.Remove(0, 1);
            }

            string s = "";
            bool trailingSpace = false;

            while (!string.IsNullOrEmpty(descriptor))
            {
                char c = descriptor[0];
                // The token stops before (, , or ), leaving them for the caller; a space ends it
                // and is consumed, while brackets are kept.
                if (c == '(' || c == ',' || c == ')') break;

                descriptor = descriptor.Remove(0, 1);
                if (c == '[' || c == ']')
                {
                    trailingSpace = false;
                    s += c;
                }
                else if (c == ' ')
                {
                    if (!trailingSpace) break;
                    trailingSpace = true;
                }
                else
                {
                    trailingSpace = false;
                    s += c;
                }
            }

            // Each [] pair becomes a marker, and trailing markers turn into leading [ characters:
            // java.lang.String[][] gives [[ followed by Ljava/lang/String;.
            s = s.Replace("[]", ",");

            string end = "";
            while (s.EndsWith(","))
            {
                end += "[";
                s = s.Substring(0, s.Length - 1);
            }

            switch (s)
            {
                case "void":
                    return end + "V";
                case "byte":
                    return end + "B";
                case "char":
                    return end + "C";
                case "double":
                    return end + "D";
                case "float":
                    return end + "F";
                case "int":
                    return end + "I";
                case "long":
                    return end + "J";
                case "short":
                    return end + "S";
                case "boolean":
                    return end + "Z";
                default:
                    // Any other name is treated as a class, with dots turned into slashes.
                    return end + "L" + s.Replace(".", "/") + ";";
            }
        }

        public static string GetClassFileDescriptorToken(ref string descriptor)
        {
            // Empty input yields an empty string rather than an error.
            if (string.IsNullOrEmpty(descriptor)) return "";

            switch (descriptor[0])
            {
                case 'B':
                    descriptor = descriptor.Remove(0, 1);
                    return "byte";
                case 'C':
                    descriptor = descriptor.Remove(0, 1);
                    return "char";
                case 'D':
                    descriptor = descriptor.Remove(0, 1);
                    return "double";
                case 'F':
                    descriptor = descriptor.Remove(0, 1);
                    return "float";
                case 'I':
                    descriptor = descriptor.Remove(0, 1);
                    return "int";
                case 'J':
                    descriptor = descriptor.Remove(0, 1);
                    return "long";
                case 'L':
                    int t = descriptor.IndexOf(";");
                    string type = descriptor.Substring(1, t - 1);
                    descriptor = descriptor.Remove(0, t + 1);
                    return type.Replace("/", ".");
                case 'S':
                    descriptor = descriptor.Remove(0, 1);
                    return "short";
                case 'V':
                    descriptor = descriptor.Remove(0, 1);
                    return "void";
                case 'Z':
                    descriptor = descriptor.Remove(0, 1);
                    return "boolean";
                case '[':
                    descriptor = descriptor.Remove(0, 1);
                    return (GetClassFileDescriptorToken(ref descriptor)) + "[]";
                default:
                    throw new ArgumentException();
            }
        }

        #endregion

        #region constructors

        public TypeDescriptor(ref string code, DescriptorLanguage language)
        {
            Initialize(ref code, language);
        }

        /// <summary>
        /// Lets ClassDescriptor adjust its input before calling Initialize itself.
        /// </summary>
        protected TypeDescriptor() { }

        protected void Initialize(ref string code, DescriptorLanguage language)
        {
            switch (language)
            {
                case DescriptorLanguage.ClassFile:
                    // Class-file input is decoded to a Java name and encoded again, which stores
                    // the descriptor while advancing code past exactly one type.
                    string type = GetClassFileDescriptorToken(ref code);
                    _type = GetJavaDescriptorToken(ref type);
                    break;
                case DescriptorLanguage.Java:
                    _type = GetJavaDescriptorToken(ref code);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        #endregion

        #region Properties

        public override string ConvertTo(DescriptorLanguage language)
        {
            switch (language)
            {
                case DescriptorLanguage.ClassFile:
                    return _type;
                case DescriptorLanguage.Java:
                    string type = _type;
                    string result = GetClassFileDescriptorToken(ref type);
                    // The stored descriptor must decode as one complete type.
                    if (!string.IsNullOrEmpty(type)) throw new ArgumentException();
                    return result;
                default:
                    throw new NotImplementedException();
            }
        }

        #endregion

        #region Fields

        private string _type;

        #endregion
    }
}

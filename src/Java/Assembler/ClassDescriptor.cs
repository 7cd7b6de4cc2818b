/*
 * Represents a class or array type. It accepts either a slash-separated internal name such as
 * java/lang/String or a dotted Java name, and always stores it through TypeDescriptor in
 * descriptor form such as Ljava/lang/String;. ConvertTo strips the L and ; again for ClassFile
 * output, and Package and Name split the dotted Java form at its last dot.
 */
using System;

namespace Java.Assembler
{
    public class ClassDescriptor : TypeDescriptor
    {
        #region public static methods

        public static string Convert(string descriptor, DescriptorLanguage from, DescriptorLanguage to)
        {
            ClassDescriptor type = new ClassDescriptor(descriptor, from);
            return type.ConvertTo(to);
        }

        #endregion

        #region constructors

        public ClassDescriptor(string className, DescriptorLanguage language)
        {
            switch (language)
            {
                case DescriptorLanguage.ClassFile:
                    // Bare internal names are wrapped into an object descriptor so the shared
                    // parser accepts them, while array descriptors starting with [ are already
                    // complete; java/lang/String becomes Ljava/lang/String;.
                    if (!className.StartsWith("["))
                    {
                        className = "L" + className + ";";
                    }
                    Initialize(ref className, language);
                    // Any text left after one type was consumed means the input held more than a
                    // single type, which raises ArgumentException.
                    if (!string.IsNullOrEmpty(className)) throw new ArgumentException();
                    break;
                case DescriptorLanguage.Java:
                    Initialize(ref className, language);
                    if (!string.IsNullOrEmpty(className)) throw new ArgumentException();
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        #endregion

        #region Properties

        public override string ConvertTo(DescriptorLanguage language)
        {
            string s = base.ConvertTo(language);

            if (language == DescriptorLanguage.ClassFile &&
                s.StartsWith("L") && s.EndsWith(";"))
            {
                s = s.Substring(1, s.Length - 2);
            }

            return s;
        }

        public string Package
        {
            get
            {
                string fullClassName = ConvertTo(DescriptorLanguage.Java);
                int index = fullClassName.LastIndexOf('.');
                // A class in the default package has no dot, so Package is null while Name returns
                // the whole name.
                if (index < 0) return null;
                return fullClassName.Substring(0, index);
            }
        }

        public string Name
        {
            get
            {
                string fullClassName = ConvertTo(DescriptorLanguage.Java);
                int index = fullClassName.LastIndexOf('.');
                if (index < 0) return fullClassName;
                return fullClassName.Substring(index + 1);
            }
        }

        #endregion
    }
}

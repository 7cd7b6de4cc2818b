/*
 * Parses a method's return and argument types from either the class-file form, such as
 * f(I[Ljava/lang/String;)V, or the Java form, such as void f(int, java.lang.String[]), and writes
 * either form back. The text naming the class and method is handed to the virtual
 * SetClassAndMethod and rebuilt by GetClassAndMethod. Here both ignore that text, so a plain
 * signature converts to (I[Ljava/lang/String;)V or void (int, java.lang.String[]).
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Java.Assembler
{
    public class MethodSignature : Descriptor
    {
        #region public static methods

        public static string Convert(string descriptor, DescriptorLanguage from, DescriptorLanguage to)
        {
            MethodSignature method = new MethodSignature(descriptor, from);
            return method.ConvertTo(to);
        }

        #endregion

        #region protected methods

        protected virtual void SetClassAndMethod(string descriptor, DescriptorLanguage language)
        {
            return;
        }

        protected virtual string GetClassAndMethod(DescriptorLanguage language)
        {
            return null;
        }

        #endregion

        #region constructors

        public MethodSignature(string descriptor, DescriptorLanguage language)
        {
            switch (language)
            {
                case DescriptorLanguage.ClassFile:
                    // Everything before ( is the class-and-method part; each TypeDescriptor
                    // constructed afterwards consumes one type from the front of descriptor until
                    // ) is reached.
                    int i = descriptor.IndexOf("(");
                    string classAndMethod = descriptor.Substring(0, i);
                    descriptor = descriptor.Remove(0, i + 1);

                    List<TypeDescriptor> arg = new List<TypeDescriptor>();

                    while (descriptor[0] != ')')
                    {
                        arg.Add(new TypeDescriptor(ref descriptor, language));
                    }
                    descriptor = descriptor.Remove(0, 1);
                    // The return type follows ), and any text left after it raises
                    // ArgumentException. (I[Ljava/lang/String;)V gives arguments int and
                    // java.lang.String[] and return type void.
                    DataType = new TypeDescriptor(ref descriptor, language);
                    if (!string.IsNullOrEmpty(descriptor)) throw new ArgumentException();

                    Arguments = new TypeDescriptor[arg.Count];
                    for (int j = 0; j < arg.Count; j++)
                    {
                        Arguments[j] = arg[j];
                    }

                    // Called last, after the types are parsed; a subclass override runs here from
                    // within the base constructor.
                    SetClassAndMethod(classAndMethod, language);
                    break;
                case DescriptorLanguage.Java:
                    descriptor = descriptor.Trim();
                    // In the Java form the return type comes first and ends at the first space;
                    // the method name then runs up to (.
                    DataType = new TypeDescriptor(ref descriptor, language);
                    i = descriptor.IndexOf("(");
                    string method = descriptor.Substring(0, i).Trim();
                    descriptor = descriptor.Remove(0, i + 1).Trim();

                    List<TypeDescriptor> dataTypes = new List<TypeDescriptor>();

                    // Arguments must be bare types separated by commas: a parameter name, as in
                    // int a, leaves a after the type, which is neither , nor ) and raises
                    // ArgumentException. An empty list () skips the loop.
                    while (descriptor[0] != ')')
                    {
                        dataTypes.Add(new TypeDescriptor(ref descriptor, language));
                        descriptor = descriptor.Trim();
                        switch (descriptor[0])
                        {
                            case ')':
                                break;
                            case ',':
                                descriptor = descriptor.Remove(0, 1).Trim();
                                break;
                            default:
                                throw new ArgumentException();
                        }
                    }
                    descriptor = descriptor.Remove(0, 1);
                    if (!string.IsNullOrEmpty(descriptor)) throw new ArgumentException();

                    Arguments = new TypeDescriptor[dataTypes.Count];
                    for (int j = 0; j < dataTypes.Count; j++)
                    {
                        Arguments[j] = dataTypes[j];
                    }

                    SetClassAndMethod(method, language);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        public MethodSignature() { }

        #endregion

        #region Properties

        public override string ConvertTo(DescriptorLanguage language)
        {
            switch (language)
            {
                case DescriptorLanguage.ClassFile:
                    StringBuilder cf = new StringBuilder();

                    // The class-file form has no separators between argument types and puts the
                    // return type after ), as in java/lang/String.valueOf(I)Ljava/lang/String;.
                    string classAndMethod = GetClassAndMethod(language);
                    if (!string.IsNullOrEmpty(classAndMethod))
                    {
                        cf.Append(classAndMethod);
                    }
                    cf.Append("(");
                    for (int i = 0; i < Arguments.Length; i++)
                    {
                        cf.Append(Arguments[i].ConvertTo(language));
                    }
                    cf.Append(")");
                    cf.Append(DataType.ConvertTo(language));

                    return cf.ToString();
                case DescriptorLanguage.Java:
                    StringBuilder java = new StringBuilder();

                    // The Java form puts the return type and a space first and separates arguments
                    // with a comma and a space, as in java.lang.String
                    // java.lang.String.valueOf(int).
                    java.Append(DataType.ConvertTo(language));
                    java.Append(" ");

                    string method = GetClassAndMethod(language);
                    if (!string.IsNullOrEmpty(method))
                    {
                        java.Append(method);
                    }
                    java.Append("(");
                    for (int i = 0; i < Arguments.Length; i++)
                    {
                        if (i > 0) java.Append(", ");
                        java.Append(Arguments[i].ConvertTo(language));
                    }
                    java.Append(")");

                    return java.ToString();
                default:
                    throw new NotImplementedException();
            }
        }

        #endregion

        #region Fields

        public TypeDescriptor DataType;
        public TypeDescriptor[] Arguments;

        #endregion
    }
}

/*
 * Extends MethodSignature with the owning class and method name by overriding the two hooks that
 * its constructor and ConvertTo call, so a full form such as
 * java/lang/String.valueOf(I)Ljava/lang/String; round-trips.
 */
using System;
using System.Collections.Generic;

namespace Java.Assembler
{
    public class MethodDescriptor : MethodSignature
    {
        #region public static methods

        public static string Convert(string descriptor, DescriptorLanguage from, DescriptorLanguage to)
        {
            MethodDescriptor method = new MethodDescriptor(descriptor, from);
            return method.ConvertTo(to);
        }

        #endregion

        #region protected methods

        protected override void SetClassAndMethod(string descriptor, DescriptorLanguage language)
        {
            // The last dot separates the method name in both forms: java/lang/String.valueOf gives
            // class java/lang/String, and java.lang.String.valueOf gives class java.lang.String.
            // Without a dot only Name is set, and Class stays null.
            int i = descriptor.LastIndexOf(".");
            if (i < 0)
            {
                Name = descriptor;
                return;
            }
            Name = descriptor.Substring(i + 1);
            descriptor = descriptor.Remove(i);
            Class = new ClassDescriptor(descriptor, language);
        }

        protected override string GetClassAndMethod(DescriptorLanguage language)
        {
            if (Class == null) return Name;
            switch (language)
            {
                case DescriptorLanguage.ClassFile:
                    // Class holds a ClassDescriptor, so its override yields java/lang/String
                    // rather than Ljava/lang/String;.
                    return Class.ConvertTo(language) + "." + Name;
                case DescriptorLanguage.Java:
                    return Class.ConvertTo(language) + "." + Name;
                default:
                    break;
            }
            throw new NotImplementedException();
        }

        #endregion

        #region constructors

        public MethodDescriptor(string descriptor, DescriptorLanguage language) :
            base(descriptor, language) { }

        public MethodDescriptor() { }

        #endregion

        #region Fields

        public TypeDescriptor Class;
        public string Name;

        #endregion
    }
}

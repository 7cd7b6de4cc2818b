/*
 * Plain holder for a field's type, declaring class and name.
 */
namespace Java.Assembler
{
    public class FieldDescriptor : Descriptor
    {
        public TypeDescriptor DataType;
        public TypeDescriptor Class;
        public string Name;
    }
}

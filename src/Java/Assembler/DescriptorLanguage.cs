namespace Java.Assembler
{
    /// <summary>
    /// The two spellings of a descriptor: class-file form ("(I)V", "java/lang/String") and Java
    /// form ("void (int)", "java.lang.String").
    /// </summary>
    public enum DescriptorLanguage
    {
        ClassFile,
        Java
    }
}

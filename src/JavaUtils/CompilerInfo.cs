/*
 * Holds a compiler engine together with a name and a default source file extension.
 */
namespace JavaUtils
{
    public class CompilerInfo
    {
        public CompilerInfo() { }
        public Java.Compiler Engine;
        public string Name;
        public string DefaultSourceExtension;
    }

}

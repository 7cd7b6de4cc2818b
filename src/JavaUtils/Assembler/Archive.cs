namespace JavaUtils.Assembler
{
    // Maintaining a class file set
    public class Archive : Java.Microedition.Archive
    {
        public Archive(string archiveFile) : base(archiveFile) { }

        public Archive(string archiveFile, System.IO.FileMode mode, System.IO.FileAccess access) : base(archiveFile, mode, access) { }

        private ClassFileCollection _classes;
        public ClassFileCollection Classes
        {
            get
            {
                // The list is built and filled from the working folder on first access only. Later
                // changes to that folder are not seen until Load runs again.
                if (_classes == null)
                {
                    _classes = new ClassFileCollection(this);
                    _classes.Load();
                }
                return _classes;
            }
        }

        private Java.Compiler _compiler;
        public Java.Compiler Compiler
        {
            get
            {
                if (_compiler == null)
                {
                    _compiler = new Java.Assembler.ASM.Compiler();
                }
                return _compiler;
            }
            set { _compiler = value; }
        }
    }
}

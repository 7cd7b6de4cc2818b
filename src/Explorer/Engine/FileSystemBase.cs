/*
 * An abstract file system that opens streams by path and may own disposable resources.
 */
using System;
using System.IO;

namespace Explorer.Engine
{
    public abstract class FileSystemBase : IDisposable
    {
        public abstract Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share);

        public virtual void Dispose()
        {
        }
    }
}

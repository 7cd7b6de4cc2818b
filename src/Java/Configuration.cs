using System;
using System.IO;

namespace Java
{
    public class Configuration
    {
        /// <summary>
        /// A name resolved against the program's own folder; a rooted name stays as it is.
        /// </summary>
        public static string GetFullPath(string name)
        {
            if (Path.IsPathRooted(name))
                return name;
            return Path.Combine(AppContext.BaseDirectory, name);
        }
    }
}

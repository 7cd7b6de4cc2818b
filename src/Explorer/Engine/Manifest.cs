using System.Collections.Generic;
using System.IO;

namespace Explorer.Engine
{
    /// <summary>
    /// "Name: value" lines in their order, as in a .jad or a jar manifest.
    /// </summary>
    public class Manifest
    {
        private List<string> _names = new List<string>();
        private Dictionary<string, string> _values = new Dictionary<string, string>();

        public static Manifest LoadFromFile(string fileName)
        {
            Manifest manifest = new Manifest();
            foreach (string line in File.ReadAllLines(fileName))
            {
                int i = line.IndexOf(':');
                if (i > 0)
                    manifest[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            return manifest;
        }

        /// <summary>
        /// Null for a missing name; setting a new name adds it at the end.
        /// </summary>
        public string this[string name]
        {
            get
            {
                string value;
                return _values.TryGetValue(name, out value) ? value : null;
            }
            set
            {
                if (!_values.ContainsKey(name))
                    _names.Add(name);
                _values[name] = value;
            }
        }

        public void SaveToFile(string fileName)
        {
            using (TextWriter writer = new StreamWriter(fileName, false))
                foreach (string name in _names)
                    writer.WriteLine(name + ": " + _values[name]);
        }
    }
}

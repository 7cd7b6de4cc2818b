using System;
using System.Collections.Generic;

namespace Java
{
    public class Compiler
    {
        public class Options : Dictionary<string, string>
        {
        }

        /// <summary>
        /// Consulted for any key the caller's options lack; shared by every call on this instance.
        /// </summary>
        public Options DefaultOptions = new Options();

        /// <summary>
        /// Lookup order is the caller's options, then DefaultOptions, then defaultValue, and null
        /// options go straight to the defaults. A "raw" key absent from both yields the supplied
        /// default.
        /// </summary>
        protected string GetStringOption(Options options, string key, string defaultValue)
        {
            string result;
            if (options == null || !options.TryGetValue(key, out result))
                if (!DefaultOptions.TryGetValue(key, out result))
                    result = defaultValue;
            return result;
        }

        protected string GetStringOption(Options options, string key)
        {
            return GetStringOption(options, key, null);
        }

        protected bool GetBooleanOption(Options options, string key)
        {
            // The default "False" makes an unset option false; any other text than true or false
            // makes bool.Parse throw FormatException.
            return bool.Parse(GetStringOption(options, key, bool.FalseString));
        }

        public virtual void Compile(string sourceCode, string classFileName, Options options) 
        { 
            throw new NotImplementedException(); 
        }        
        
        public void Compile(string sourceCode, string classFileName)
        {
            Compile(sourceCode, classFileName, null);
        }

        public virtual string Decompile(string classFileName, Options options) 
        { 
            throw new NotImplementedException(); 
        }
        
        public string Decompile(string classFileName)
        {
            return Decompile(classFileName, null);
        }
    }
}

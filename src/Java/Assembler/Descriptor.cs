/*
 * Root of the descriptor types; ConvertTo throws unless a subclass overrides it.
 */
using System;

namespace Java.Assembler
{
    public class Descriptor
    {
        public virtual string ConvertTo(DescriptorLanguage language)
        {
            throw new NotImplementedException();
        }
    }
}

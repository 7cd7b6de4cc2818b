/*
 * Decides which class or method names pass, using prefix masks. A name is rejected if any exclude
 * mask matches. Otherwise it is accepted if there are no include masks or if any include mask
 * matches.
 */
using System;
using System.Collections.Generic;

namespace JavaUtils.Assembler
{
    public class ClassFilter
    {
        public ClassFilter()
        {
        }

        class StringList : List<string> { }

        StringList _includeMasks = new StringList();
        StringList _excludeMasks = new StringList();

        /// <summary>
        /// Items are split on ',' or ';'. A leading '-' excludes, and a leading '+' or no prefix
        /// includes. An empty item, as in "a,,b", adds an empty mask, which every name starts with.
        /// </summary>
        public ClassFilter(string masks)
        {
            string[] items = masks.Replace(";", ",").Split(',');
            foreach (string item in items)
            {
                if (item.StartsWith("-"))
                {
                    Exclude(item.Substring(1));
                }
                else if (item.StartsWith("+"))
                {
                    Include(item.Substring(1));
                }
                else
                {
                    Include(item);
                }
            }
        }

        public void Include(string mask)
        {
            _includeMasks.Add(mask);
        }

        public void Exclude(string mask)
        {
            _excludeMasks.Add(mask);
        }

        /// <summary>
        /// A trailing '*' is stripped, so "com.a*" and "com.a" both match any name starting with
        /// "com.a", "com.ab" included.
        /// </summary>
        private static bool Match(string className, string mask)
        {
            if (mask.EndsWith("*"))
            {
                if (className.StartsWith(mask.Substring(0, mask.Length - 1)))
                {
                    return true;
                }
            }
            else
            {
                if (className.StartsWith(mask))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Match(string className, StringList masks)
        {
            foreach (string mask in masks)
            {
                if (Match(className, mask))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For masks "com.a,-com.a.B", the name "com.a.C" is accepted and "com.a.B.x" is rejected,
        /// because exclusion is checked first.
        /// </summary>
        public bool Accepts(string className)
        {
            if (Match(className, _excludeMasks))
            {
                return false;
            }
            if (_includeMasks.Count == 0)
            {
                return true;
            }
            if (Match(className, _includeMasks))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Joins the two names with a dot, so a class mask also covers every method of that class.
        /// </summary>
        public bool Accepts(string className, string methodName)
        {
            return Accepts(className + "." + methodName);
        }

    }
}

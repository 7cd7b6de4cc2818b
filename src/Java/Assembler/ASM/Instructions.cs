/*
 * Thin views over the XML instruction elements of a method's code. Code indexes a code element's
 * children as Instruction values, creates detached elements in the same document and inserts deep
 * copies of them before or after a position. Each inject returns an index so calls can be chained.
 * Instruction exposes the element name, attribute lookups that return null when absent, and a flag
 * marking placeholder NOPs that the array injectors skip. Exceptions collects the names listed
 * under a method's exceptions element.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Java.Assembler.ASM
{
    public struct Instruction
    {
        private XmlNode _code;
        /// <summary>
        /// Being a field of a struct, the flag travels with each copy of the value; only
        /// CreateInstruction() sets it.
        /// </summary>
        public bool IsNoOperation;

        public Instruction(XmlNode code)
        {
            _code = code;
            IsNoOperation = false;
        }

        /// <summary>
        /// True when the name contains any lowercase ASCII letter, so "LocalVar" or "TryCatch"
        /// count as meta while "ILOAD" and "ICONST_1" do not.
        /// </summary>
        public bool IsMetaInstruction
        {
            get
            {
                foreach (char c in Name)
                    if ("abcdefghijklmnopqrstuvwxyz".IndexOf(c) >= 0)
                        return true;
                return false;
            }
        }

        public string Name
        {
            get { return _code.Name; }
        }

        /// <summary>
        /// Returns null both for a missing attribute and for nodes whose Attributes collection is
        /// null, which XmlNode gives for non-element nodes.
        /// </summary>
        public string this[string key]
        {
            get
            {
                if (_code.Attributes == null)
                    return null;

                XmlAttribute attribute = _code.Attributes[key];
                if (attribute == null)
                    return null;

                return attribute.Value;
            }
        }

        /// <summary>
        /// A deep clone, so one Instruction can be injected many times and each insertion gets its
        /// own node.
        /// </summary>
        internal XmlNode Copy()
        {
            return _code.CloneNode(true);
        }
    }

    public class Instructions : List<Instruction>
    {
    }

    public class Exceptions
    {
        private List<string> _items;

        /// <summary>
        /// Every exception element must carry a name attribute; _items stays null only if
        /// SelectNodes returns null, and ToArray then returns null too.
        /// </summary>
        public Exceptions(XmlNode methodNode)
        {
            XmlNodeList exceptions = methodNode.SelectNodes("exceptions/exception");
            if (exceptions != null)
            {
                _items = new List<string>(exceptions.Count);
                foreach (XmlNode exception in exceptions)
                    _items.Add(exception.Attributes["name"].Value);
            }
        }

        public string[] ToArray()
        {
            if (_items == null)
                return null;

            return _items.ToArray();
        }
    }

    public class Code
    {
        private XmlNode _code;
        public Code(XmlNode code)
        {
            _code = code;
        }

        public int Count
        {
            get { return _code.ChildNodes.Count; }
        }

        /// <summary>
        /// Each access wraps a new Instruction around the child, so IsNoOperation is always false
        /// on values read here.
        /// </summary>
        public Instruction this[int index]
        {
            get { return new Instruction(_code.ChildNodes[index]); }
        }

        /// <summary>
        /// The first child serves only as the owner-document template, so the code element must
        /// already have a child or this throws NullReferenceException.
        /// </summary>
        public Instruction CreateInstruction(string name, string[] arguments)
        {
            return new Instruction(ClassFile.CreateNode(_code.FirstChild, name, arguments));
        }

        public Instruction CreateInstruction(string name)
        {
            return CreateInstruction(name, null);
        }

        public Instruction CreateInstruction(string name, string name0, string value0)
        {
            return CreateInstruction(name, new string[] { name0, value0 });
        }

        public Instruction CreateInstruction(string name, string name0, string value0, string name1, string value1)
        {
            return CreateInstruction(name, new string[] { name0, value0, name1, value1 });
        }

        /// <summary>
        /// A placeholder NOP: the array injectors skip it, while the single-instruction injectors
        /// do not check the flag.
        /// </summary>
        public Instruction CreateInstruction()
        {
            Instruction instruction = CreateInstruction("NOP");
            instruction.IsNoOperation = true;
            return instruction;
        }

        public Instruction CreateInstruction(string name, string name0, string value0, string name1, string value1, string name2, string value2)
        {
            return CreateInstruction(name, new string[] { name0, value0, name1, value1, name2, value2 });
        }

        /// <summary>
        /// The copy goes in front of the child at index, so the old child moves up one position:
        /// inserting before 3 puts the copy at 3 and returns 4, the old child's new index.
        /// </summary>
        public int InjectBefore(int index, Instruction instruction)
        {
            int result = index;
            _code.InsertBefore(instruction.Copy(), _code.ChildNodes[index]);
            result++;

            return result;
        }

        /// <summary>
        /// The copy goes after the child at index and the return value is the copy's position:
        /// after 3 it lands at 4 and 4 is returned. An index of -1 inserts before child 0, placing
        /// the copy first and returning 0.
        /// </summary>
        public int InjectAfter(int index, Instruction instruction)
        {
            int result = index;

            if (index < 0)
                InjectBefore(index + 1, instruction);
            else
                _code.InsertAfter(instruction.Copy(), _code.ChildNodes[index]);

            result++;
            return result;
        }

        /// <summary>
        /// Each real instruction goes in front of the same original element while index advances,
        /// so array order is kept. Index 2 with [A, NOP, B] puts A at 2 and B at 3 and returns 4,
        /// where the original element now sits.
        /// </summary>
        public int InjectBefore(int index, Instruction[] instructions)
        {
            if (instructions != null)
                for (int i = 0; i < instructions.Length; i++)
                    if (!instructions[i].IsNoOperation)
                    {
                        InjectBefore(index, instructions[i]);
                        index++;
                    }
            return index;
        }

        /// <summary>
        /// Each real instruction goes after the previous one, so array order is kept and the result
        /// is the last inserted position. From 2 with [A, B], A lands at 3 and B at 4, and 4 is
        /// returned.
        /// </summary>
        public int InjectAfter(int index, Instruction[] instructions)
        {
            if (instructions != null)
                for (int i = 0; i < instructions.Length; i++)
                    if (!instructions[i].IsNoOperation)
                    {
                        InjectAfter(index, instructions[i]);
                        index++;
                    }
            return index;
        }
    }
}

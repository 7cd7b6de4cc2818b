/*
 * Splits Java source text into a class header and per-method texts, and indexes each method under
 * a normalized signature key. Parsing runs lazily in Load on the first read of Descriptor or
 * Methods. Load is a line-by-line state machine driven by four-space indentation and braces that
 * stand alone on their lines. Each finished method text goes to MethodDescriptors.Add, which
 * builds keys such as int pkg.C.f(int, String[]) and expands type names through the
 * DescriptorNames filled by AddDataType. Those mappings are consulted only while methods are
 * added, so AddDataType has to be called before Descriptor or Methods is first read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Java.Assembler.Jad
{
    public class ClassFile
    {
        #region Constructors

        public ClassFile(string code)
        {
            _code = code;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Registers an alternative spelling for a type name used when building method keys; one
        /// name may have several entries, and each one yields its own key.
        /// </summary>
        public void AddDataType(string descriptorKey, string javaName)
        {
            _descriptorNames.Add(descriptorKey, javaName);
        }

        #endregion

        #region Private Methods

        private static bool StartsAt(string line, int position)
        {
            // True when the line reaches column position and has a non-space character there; for
            // position 4 this picks out lines at the class member indent, while deeper-indented
            // lines have a space there.
            if (position >= line.Length) return false;
            return (line[position] != ' ');
        }

        private static void UpdateBuffer(ref StringBuilder buffer, string line, int startIndex)
        {
            if (string.IsNullOrEmpty(line))
            {
                buffer = null;
                return;
            }

            if (buffer == null)
            {
                buffer = new StringBuilder();
                if (line.Length >= startIndex)
                {
                    buffer.AppendLine(line.Substring(startIndex));
                }
                else
                {
                    buffer.AppendLine(line);
                }
            }
        }

        private static void UpdateBuffer(ref StringBuilder buffer, string line)
        {
            UpdateBuffer(ref buffer, line, 0);
        }

        private static void ResetBuffer(ref StringBuilder buffer)
        {
            buffer = new StringBuilder();
        }

        private static void ResetBuffer(ref StringBuilder buffer, string line)
        {
            ResetBuffer(ref buffer);
            buffer.AppendLine(line);
        }

        private static void ClearBuffer(ref StringBuilder buffer)
        {
            buffer = null;
        }

        private void Load()
        {
            // The flag is set before parsing because adding a method reads Methods, which calls
            // Load again; that nested call must return at once.
            if (_loaded) return;

            _loaded = true;
            TextReader reader = new StringReader(_code);
            try
            {
                _package = "";
                _className = "";
                ParserState state = ParserState.LookingForPackageOrClass;

                StringBuilder buffer = null;

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.TrimEnd(' ');
                    int start;
                    while (true)
                    {
                        start = line.IndexOf("/*");
                        if (start < 0) break;
                        int end = line.IndexOf("*/");
                        while (end < 0)
                        {
                            line = reader.ReadLine().TrimEnd(' ');
                            end = line.IndexOf("*/");
                            start = 0;
                        }

                        line = line.Remove(start, end - start + 2).TrimEnd(' ');
                    }
                    // Only // comments starting at column 0 are blanked; indented ones stay in the
                    // line.
                    if (line.StartsWith("//"))
                    {
                        line = "";
                    }

                    // The package line is accepted only before a class is found, and continue
                    // skips the state switch for it.
                    if (state == ParserState.LookingForPackageOrClass &&
                        line.StartsWith("package "))
                    {
                        // Sample package line:
                        // package java.awt.im.spi;
                        TokenList tokens = new TokenList(line);
                        // package java.awt.im.spi; tokenizes to package and java.awt.im.spi, since
                        // TokenList drops the trailing semicolon.
                        _package = tokens[1];
                        state = ParserState.LookingForClass;
                        continue;
                    }

                    switch (state)
                    {
                        case ParserState.LookingForPackageOrClass:
                        case ParserState.LookingForClass:
                            // Nested type lines also contain class, but once a type is found the
                            // state never returns here, so only the first class or interface line
                            // sets _className.
                            if (line.StartsWith("class ") ||
                                line.Contains(" class "))
                            {
                                // Sample class lines:
                                // public class AlphaComposite
                                // public static class Encoder extends codecImpl.Encoder
                                TokenList tokens = new TokenList(line);
                                int i = tokens.IndexOf("class");
                                // For public static class Encoder extends codecImpl.Encoder, class
                                // is at index 3 and the name Encoder at index 4.
                                _className = tokens[i + 1];
                                // The header buffer starts with the class line and collects every
                                // line up to the opening brace, such as extends or implements
                                // lines.
                                ResetBuffer(ref buffer, line);
                                state = ParserState.LookingForClassOpeningBracket;
                            }
                            else if (line.StartsWith("interface ") ||
                                line.Contains(" interface "))
                            {
                                // Sample interface lines:
                                // public interface Context
                                TokenList tokens = new TokenList(line);
                                int i = tokens.IndexOf("interface");
                                _className = tokens[i + 1];
                                ResetBuffer(ref buffer, line);
                                state = ParserState.LookingForClassOpeningBracket;
                            }
                            break;
                        case ParserState.LookingForClassOpeningBracket:
                            // The class body must open with a brace alone at column 0; until then
                            // every line is part of the header.
                            if (line == "{")
                            {
                                _classDescriptor = buffer.ToString();
                                state = ParserState.LookingForMethod;
                                ClearBuffer(ref buffer);
                            }
                            else
                            {
                                buffer.AppendLine(line);
                            }
                            break;
                        case ParserState.LookingForMethod:
                            // Lines whose fifth character is not a space are class-level members;
                            // deeper and blank lines are ignored in this state.
                            if (StartsAt(line, 4))
                            {
                                // A static initializer gets the one-line header static, which
                                // MethodDescriptors maps to void <clinit>().
                                if (line == "    static")
                                {
                                    ResetBuffer(ref buffer, line.Substring(4));
                                    state = ParserState.LookingForMethodOpeningBracket;
                                }
                                else if (line.Contains("(") && !line.Contains("="))
                                {
                                    // Sample method lines:
                                    // public int CompareTo(BigInteger val)
                                    // public static implSpi.Dec make()
                                    // void send(java.nio.CharBuffer src)
                                    // void process(java.util.List composed)
                                    // void pauseStream()
                                    // protected System.util.List composeList(java.util.List src)
                                    // public static java.security.cert.X509Extensions getInstance(Object obj)
                                    // public static java.security.cert.X509Extensions getInstance(ASN1TaggedObject obj, boolean explicit)
                                    // public Object getObjectAt(int index)
                                    ResetBuffer(ref buffer, line.Substring(4));
                                    // A member line with a parenthesis but no = is a method or
                                    // constructor header, since = marks a field initializer such
                                    // as int x = f();. The header is stored without its four-space
                                    // indent, and its ending decides the next state: ) expects a
                                    // body, ); is a bodiless declaration stored at once, and
                                    // anything else continues on following lines.
                                    if (line.EndsWith(")"))
                                    {
                                        state = ParserState.LookingForMethodOpeningBracket;
                                    }
                                    else if (line.EndsWith(");"))
                                    {
                                        Methods.Add(buffer.ToString());
                                        ClearBuffer(ref buffer);
                                    }
                                    else state = ParserState.LookingForMethodHeaderEnd;
                                }
                            }
                            break;
                        case ParserState.LookingForMethodHeaderEnd:
                            // Continuation lines also lose four leading characters, so they are
                            // expected to be indented at least that far.
                            buffer.AppendLine(line.Substring(4));
                            if (line.EndsWith(")"))
                            {
                                state = ParserState.LookingForMethodOpeningBracket;
                            }
                            else if (line.EndsWith(");"))
                            {
                                Methods.Add(buffer.ToString());
                                ClearBuffer(ref buffer);
                                state = ParserState.LookingForMethod;
                            }
                            break;
                        case ParserState.LookingForMethodOpeningBracket:
                            // The body brace has to sit alone at the member indent; a line ending
                            // in ; ends a bodiless declaration instead, and other lines, such as a
                            // throws clause, join the header.
                            if (line == "    {")
                            {
                                buffer.AppendLine(line.Substring(4));
                                state = ParserState.LookingForMethodClosingBracket;
                            }
                            else if (line.EndsWith(";"))
                            {
                                buffer.AppendLine(line.Substring(4));
                                Methods.Add(buffer.ToString());
                                state = ParserState.LookingForMethod;
                            }
                            else
                            {
                                buffer.AppendLine(line.Substring(4));
                            }
                            break;
                        case ParserState.LookingForMethodClosingBracket:
                            // Only a closing brace at the member indent ends the method, so nested
                            // blocks at deeper indents never end it early. Body lines lose one
                            // four-space indent; lines with less indent, such as blank lines, are
                            // kept as they are.
                            if (line == "    }")
                            {
                                buffer.AppendLine(line.Substring(4));
                                Methods.Add(buffer.ToString());
                                state = ParserState.LookingForMethod;
                                ClearBuffer(ref buffer);
                            }
                            else
                            {
                                if (line.StartsWith("    "))
                                {
                                    buffer.AppendLine(line.Substring(4));
                                }
                                else
                                {
                                    buffer.AppendLine(line);
                                }
                            }
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                }
            }
            finally
            {
                reader.Dispose();
            }
        }

        #endregion

        #region Internal Enums

        enum ParserState
        {
            LookingForPackageOrClass,
            LookingForClass,
            LookingForClassOpeningBracket,
            LookingForMethod,
            LookingForMethodHeaderEnd,
            LookingForMethodOpeningBracket,
            LookingForMethodClosingBracket
        }

        #endregion

        #region Internal Classes

        /// <summary>
        /// Splits one line into tokens: runs of other characters form words, each (, ) and , is its
        /// own token, spaces only separate, and a trailing ; is dropped first. public int f(int a,
        /// String[] b) gives public, int, f, (, int, a, ,, String[], b, ).
        /// </summary>
        private class TokenList : List<string>
        {
            private int _indent;

            private static bool IsTerminator(char c)
            {
                return "(), ".IndexOf(c) >= 0;
            }

            private static bool IsTerminator(string s)
            {
                if (string.IsNullOrEmpty(s)) return false;
                if (s.Length != 1) return false;
                return IsTerminator(s[0]);
            }

            public override string ToString()
            {
                StringBuilder result = new StringBuilder();
                for (int i = 0; i < Count; i++)
                {
                    // A space goes only between two word tokens, so the example list joined back
                    // reads public int f(int a,String[] b).
                    if (i > 0 && !IsTerminator(result[result.Length - 1]) && !IsTerminator(this[i])) result.Append(" ");
                    result.Append(this[i]);
                }
                return result.ToString();
            }

            public TokenList(string line)
            {
                if (line.EndsWith(";")) line = line.Substring(0, line.Length - 1);
                _indent = 0;
                while (_indent < line.Length && line[_indent] == ' ') _indent++;
                int i = _indent;
                while (i < line.Length)
                {
                    if (line[i] == ' ')
                    {
                        i++;
                        continue;
                    }

                    if (IsTerminator(line[i]))
                    {
                        this.Add(line[i].ToString());
                        i++;
                    }
                    else
                    {
                        string s = "";
                        while (i < line.Length)
                        {
                            if (IsTerminator(line[i])) break;
                            s += line[i];
                            i++;
                        }
                        if (!string.IsNullOrEmpty(s)) this.Add(s);
                    }
                }
            }

            public new string this[int index]
            {
                get
                {
                    // Out-of-range indices give null instead of throwing, so StartsWith or
                    // EndsWith on an empty list, or a lookup past the end, compares against null.
                    if (index < 0) return null;
                    if (index >= Count) return null;
                    return base[index];
                }
                set
                {
                    base[index] = value;
                }
            }

            public bool EndsWith(string pattern)
            {
                return (this[Count - 1] == pattern);
            }

            public bool StartsWith(string pattern)
            {
                return (this[0] == pattern);
            }
        }

        /// <summary>
        /// Stores each mapping as javaName=descriptorKey in insertion order; duplicates are kept,
        /// and Keys returns every key listed for a name.
        /// </summary>
        public class DescriptorNames : List<string>
        {
            public void Add(string descriptorKey, string javaName)
            {
                base.Add(javaName + "=" + descriptorKey);
            }

            public string[] Keys(string javaName)
            {
                if (Count == 0) return null;

                string arrayInfo = "";

                // Trailing array brackets are peeled off and re-added to each key, so with String
                // mapped to java.lang.String, String[] yields java.lang.String[].
                while (javaName.EndsWith("[") ||
                    javaName.EndsWith("]"))
                {
                    int last = javaName.Length - 1;
                    arrayInfo = javaName[last] + arrayInfo;
                    javaName = javaName.Substring(0, last);
                }

                List<string> result = null;

                foreach (string t in this)
                {
                    if (t.StartsWith(javaName + "="))
                    {
                        if (result == null) result = new List<string>();
                        result.Add(t.Substring(javaName.Length + 1) + arrayInfo);
                    }
                }

                // Null rather than an empty array signals no mapping, which AssociateDescriptor
                // uses to leave the token unchanged.
                if (result == null) return null;
                string[] results = new string[result.Count];
                for (int i = 0; i < result.Count; i++)
                {
                    results[i] = result[i];
                }
                return results;
            }
        }

        /// <summary>
        /// Keeps method texts in insertion order and maps each normalized header key to its list
        /// index, so the string indexer can fetch a method by signature.
        /// </summary>
        public class MethodDescriptors : List<string>
        {
            #region Private Methods

            private void AssociateDescriptor(TokenList t, int index, int value)
            {
                // Enumerates every combination of mapped names. The first token at or after index
                // with mappings is replaced by each key in turn, the rest is expanded recursively,
                // and then the token is restored. A mapped token never keeps its original spelling
                // in a key. With Foo mapped to A and B and appearing twice, four keys are
                // registered.
                while (index < t.Count)
                {
                    string[] names = _descriptorNames.Keys(t[index]);
                    if (names == null)
                    {
                        index++;
                        continue;
                    }
                    for (int i = 0; i < names.Length; i++)
                    {
                        string original = t[index];
                        t[index] = names[i];
                        AssociateDescriptor(t, index + 1, value);
                        t[index] = original;
                    }
                    return;
                }

                // Keys look like int pkg.C.f(int, String[]) because ToString leaves no spaces
                // around punctuation and each comma then gets one space. The first method to claim
                // a key keeps it, so a later method with the same key is reachable only by index.
                string key = t.ToString().Replace(",", ", ");
                if (!_keys.ContainsKey(key)) _keys.Add(key, value);
            }

            private void AssociateDescriptor(string code, int value)
            {
                code = code.Trim();
                TokenList t;
                if (code == "static")
                {
                    t = new TokenList("void <clinit>()");
                }
                else
                {
                    t = new TokenList(code);
                }

                // After TokenList drops a trailing ;, the header must end with ), so a header
                // ending in a throws clause is rejected.
                if (!t.EndsWith(")")) throw new ArgumentException();

                // find and move past any modifiers:
                bool foundModifier = true;
                while (foundModifier)
                {
                    foundModifier = false;
                    // Known modifiers fall through to RemoveAt(0). Any other first token hits
                    // continue, which restarts the while loop with foundModifier already false and
                    // so ends it. public static int f(int a) leaves int f(int a).
                    switch (t[0])
                    {
                        case "private": break;
                        case "protected": break;
                        case "public": break;
                        case "static": break;
                        case "abstract": break;
                        case "final": break;
                        case "native": break;
                        case "synchronized": break;
                        default:
                            continue;
                    }
                    t.RemoveAt(0);
                    foundModifier = true;
                }

                // count is the index of the last token at this point.
                int count = t.Count - 1;

                // find the left bracket of the argument list:
                int i = t.IndexOf("(");
                if (i < 0) throw new ArgumentException(string.Format("Left bracked not found in: {0}", code));

                // <init> is stored as just the name of the class:
                if (t[i - 1] == (_className) && i - 1 == 0)
                {
                    // A constructor is recognised when the class name is the only token before (.
                    // Foo(int a) becomes void <init>(int a), and i moves right past the inserted
                    // return type.
                    t[i - 1] = "<init>";
                    t.Insert(i - 1, "void");
                    i++;
                }

                // Exactly one return type must remain before the method name; anything else, such
                // as an unrecognised modifier, raises ArgumentException.
                if (i - 2 != 0) throw new ArgumentException(string.Format("Unknown access modifier in: {0}", code));

                // remove everything until the last space,
                // to get rid of access modifiers and other specifiers:
                for (int j = i - 3; j >= 0; j--)
                {
                    t.RemoveAt(0);
                    i--;
                    count--;
                }

                // Add this to method name:
                t[i - 1] = _fullClassName + "." + t[i - 1];

                // The method name now has the full class name in front, as in
                // java.math.BigInteger.compareTo. This loop drops each parameter name that follows
                // its type, moves any brackets on the name onto the type, and skips the comma, so
                // int f(int a[], String s) ends as int f(int[], String).
                for (int j = i + 1; j < count; j++)
                {
                    string s = t[j + 1];
                    if (s.EndsWith("]"))
                    {
                        string type = "";
                        while (s.EndsWith("]") || s.EndsWith("["))
                        {
                            type = s[s.Length - 1] + type;
                            s = s.Substring(0, s.Length - 1);
                        }
                        t[j] = t[j] + type;
                    }
                    t.RemoveAt(j + 1);
                    count--;
                    if (t[j + 1] == ",") j++;
                }

                // add a Descriptor key to the _keys dictionary:
                AssociateDescriptor(t, 0, value);
            }

            #endregion

            #region Constructor

            /// <summary>
            /// With no package the full class name is just the class name, so method keys then
            /// contain C.f rather than pkg.C.f.
            /// </summary>
            internal MethodDescriptors(string packageName, string className, DescriptorNames descriptorNames)
            {
                _descriptorNames = descriptorNames;
                _className = className;
                if (string.IsNullOrEmpty(packageName))
                {
                    _fullClassName = className;
                }
                else
                {
                    _fullClassName = packageName + "." + className;
                }
            }

            #endregion

            #region Members

            /// <summary>
            /// The method text is stored first, so Count - 1 is its index. A multi-line text takes
            /// its header from the first line, joined by single spaces with following lines while
            /// it holds ( but does not yet end with ) or );. A first line with no (, such as
            /// static, is used as is.
            /// </summary>
            new public void Add(string code)
            {
                base.Add(code);

                string newLine = Environment.NewLine;
                int i = code.IndexOf(newLine);
                if (i < 0)
                {
                    AssociateDescriptor(code, Count - 1);
                }
                else
                {
                    string s = code.Substring(0, i);
                    while (s.Contains("(") && !(s.EndsWith(")") || s.EndsWith(");")))
                    {
                        // Lines are split by Environment.NewLine, which is what
                        // StringBuilder.AppendLine writes.
                        int j = code.IndexOf(newLine, i + newLine.Length);
                        if (j < 0) throw new ArgumentException();
                        s += " " + code.Substring(i + newLine.Length, j - (i + newLine.Length));
                        i = j;
                    }
                    AssociateDescriptor(s, Count - 1);
                }
            }

            public string this[string key]
            {
                get
                {
                    int value;
                    // Unknown keys give null; known keys return the stored method text through the
                    // inherited integer indexer.
                    if (_keys.TryGetValue(key, out value)) return this[value];
                    return null;
                }
            }

            #endregion

            #region Private Fields

            private string _className;
            private string _fullClassName;
            private DescriptorNames _descriptorNames;
            private Dictionary<string, int> _keys = new Dictionary<string, int>();

            #endregion
        }

        #endregion

        #region Properties

        public string Descriptor
        {
            get
            {
                // Both properties parse on first use, so the source text is read only once.
                Load();
                return _classDescriptor;
            }
        }

        public MethodDescriptors Methods
        {
            get
            {
                Load();
                // The collection is created on first access with the package and class name known
                // at that moment; during Load that access comes from the first finished method,
                // after the class line has set both.
                if (_methodDescriptors == null) _methodDescriptors = new MethodDescriptors(_package, _className, _descriptorNames);
                return _methodDescriptors;
            }
        }

        #endregion

        #region Fields

        private string _code;
        private string _package;
        private string _className;
        private bool _loaded;
        private string _classDescriptor;
        private MethodDescriptors _methodDescriptors;
        private DescriptorNames _descriptorNames = new DescriptorNames();

        #endregion
    }
}

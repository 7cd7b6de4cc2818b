/*
 * Builds one shared trace log from per-thread streams of enter, exit and message events.
 * ThreadFlows hands out one ThreadFlow per thread name. Each flow keeps its own call stack,
 * nesting level, pending argument slots and return value, and appends LogEntry rows to the shared
 * Log. When an exit does not match the top frame, a flow inserts rows into the middle of the Log;
 * the Log's Inserted event then lets every flow shift the indexes it still holds. Log also rebases
 * hex time stamps, keeps a sorted set of call paths, pairs enter and exit rows, and hashes call
 * bodies. WordList separately maps words to IDs kept in a semicolon-separated file.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

using JavaUtils.Assembler;

namespace JavaUtils.Trace
{
	/// <summary>
	/// Direction strings passed to ThreadFlow.Add and RegisterMethod; Add handles Enter, Message
	/// and Exit and throws ArgumentException for any other string.
	/// </summary>
	public class Tags
	{
		public const string Enter = ">";
		public const string Exit = "<";
		public const string Value = "=";
		public const string Message = "!";
	}

	/// <summary>
	/// Holds the tracing state of a single thread and turns its events into rows of the shared Log,
	/// using ID as the row's Column.
	/// </summary>
	public class ThreadFlow
	{
		public const Char PathSeparator = ';';

		private string _name;
		private string _id;

		/// <summary>
		/// Current nesting depth. An Enter row is written before this is incremented, and an Exit
		/// row after it is decremented, so a call's Enter and Exit rows share a level and messages
		/// inside it are written at level - 1.
		/// </summary>
		private int _level;

		private string _returnValue;
		/// <summary>
		/// One slot per argument of the last entered Java method that arrived without arguments;
		/// null when no such method is open.
		/// </summary>
		private List<string> _arguments;
		/// <summary>
		/// Log index of the most recent Enter row, which is where CloseArguments writes the
		/// collected arguments.
		/// </summary>
		private int _indexOfLastOpenedMethod = -1;
		private Log _log;
		private bool _collapse;
		private bool _collectPaths;

		/// <summary>
		/// The three stacks are pushed together on Enter and popped together on Exit: method name,
		/// the id already multiplied by 10, and the log index of the Enter row.
		/// </summary>
		Stack<string> _stack = new Stack<string>();
		Stack<int> _idstack = new Stack<int>();
		Stack<int> _indexstack = new Stack<int>();
		/// <summary>
		/// Methods entered but not yet exited, kept as the raw names before any "void " prefix; a
		/// name appears once per open call.
		/// </summary>
		List<string> _validExitMethods = new List<string>();
		Dictionary<string,int> _counters = new Dictionary<string,int>();

		/// <summary>
		/// Position of this flow in its ThreadFlows list, set there when the flow is created.
		/// </summary>
		public int Index; 

		public string Name { get { return _name; } }
		public string ID { get { return _id; } }

		public ThreadFlow(string name, string id,
			Log log,
			bool collapse, bool collectPaths)
		{
			_name = name;
			_log = log;
			_id = id;
			_collapse = collapse;
			_collectPaths = collectPaths;
			// Every flow subscribes, so one insertion into the Log shifts the held indexes of all
			// flows.
			_log.Inserted += Shift;
		}

		/// <summary>
		/// Moves the log indexes this flow holds at or past an inserted entry up by one.
		/// </summary>
		private void Shift(int index)
		{
			if (_indexOfLastOpenedMethod >= index)
			{
				_indexOfLastOpenedMethod++;
			}

			// Stack.ToArray returns the top first, so pushing from the last element back restores
			// the original order. Example: bottom-to-top 3,7 gives [7,3]; with an insertion at 5
			// the stack becomes 3,8.
			int[] indexes = _indexstack.ToArray();
			_indexstack.Clear();
			for(int i = indexes.Length - 1; i >= 0; i--)
			{
				_indexstack.Push(indexes[i] >= index ? indexes[i] + 1 : indexes[i]);
			}
		}

               	public void SetReturnValue(string value)
               	{
               	        _returnValue = value;
               	}

		private void OpenArguments(string descriptor)
		{
			// Parses the method string as a descriptor only to learn its argument count.
			MethodDescriptor info = new MethodDescriptor(descriptor);

			int count = info.Arguments.Length;
			
			_arguments = new List<string>();

			for(int i=0; i < count; i++)
			{
				_arguments.Add("");
			}
		}

               	public void SetArgumentValue(int index, string value)
               	{
			// Ignored when no argument list is open. An index outside the list throws from List.
			if (_arguments != null)
			{
               	        	_arguments[index] = value;
			}
               	}

		private void CloseArguments()
		{
			if (_arguments != null)
			{
				// Empty slots still produce separators. Values "1","a" give "(1,a)"; one empty
				// slot gives ""; two empty slots give "(,)".
				string argument = String.Join(",", _arguments.ToArray());

				_arguments = null;

               	        	if (!string.IsNullOrEmpty(argument))
				{
                	        	argument = "(" + argument + ")";
				}

				// The Enter row is read, changed and stored back at the same index, which stays
				// correct after insertions because Shift adjusts it.
				LogEntry entry = _log[_indexOfLastOpenedMethod];

               	        	entry.Arguments = argument;

               	        	_log[_indexOfLastOpenedMethod] = entry;

				_indexOfLastOpenedMethod = -1;
			}
		}

		private void AddMethod(string id)
		{
			int count;

			// Counts each call path; only the first occurrence of a path is added to the Log's
			// sorted method set.
			if (_counters.TryGetValue(id, out count))
			{
				_counters[id] = count+1;
			}
			else
			{
				_counters.Add(id, 1);

				_log.AddMethod(id);
			}
		}

		public int CountOf(string method)
		{
			int count;

			if (_counters.TryGetValue(method, out count))
			{
				return count;
			}
			else
			{
				return 0;
			}
		}
		
		public bool ValidExitMethod(string method)
		{
			return _validExitMethods.Contains(method);
		}

		public string Path
		{
			get
			{
				// The stack lists the innermost method first. After entering a and then b the path
				// is "b;a"; with an empty stack it is "".
				return String.Join(Convert.ToString(ThreadFlow.PathSeparator), _stack.ToArray());
			}
		}
 
		public int Level
		{
			get 
			{ return _level; }
			set
			{ _level = value; }
		}

		public void RegisterMethod(string direction, string method)
		{
			switch(direction)
			{
				case Tags.Enter: 
					_validExitMethods.Add(method); 
					break;

				// Removes only the first matching entry, so recursive calls stay registered once
				// per open call; an exit for an unknown method is ignored.
				case Tags.Exit:
				{
                                        int index = _validExitMethods.IndexOf(method);
                                        if (index >= 0)
                                        {
                                                _validExitMethods.RemoveAt(index);
                                        }
					break;
				}
			}
		}


		public void Add(int id, string timeStamp, string direction, string method, string arguments,
			bool isJavaMethod)
		{
			// Runs before the direction switch so the set of valid exits is current before the
			// event is logged.
			RegisterMethod(direction,method);

			// Any argument values set after the previous Enter are written into that row now, so
			// SetArgumentValue only has an effect between an Enter and the next Add.
			CloseArguments();

			// multiply by 10, to keep hierarchy levels as two entries apart
			// required for separating thread exit from new thread if it continues
			id *= 10;

			switch(direction)
			{
			  case Tags.Enter:
                        		
				if (!isJavaMethod)
				{
					// Native names get the same prefix on Exit, so names on the stack and in the
					// Exit comparison match.
					method = "void " + method;
				}

				_returnValue = null;

				if (_collectPaths)
				{
					// Records the path of the new call. With b entered inside a, entering c
					// records "b;a;c".
					AddMethod(Path + ThreadFlow.PathSeparator + method);
				}

				_indexOfLastOpenedMethod = _log.Add(ID, id, timeStamp, _level, LogEntry.Kind.Enter, method, arguments, isJavaMethod ? LogEntry.MethodName.Java : LogEntry.MethodName.Native);

				_indexstack.Push(_indexOfLastOpenedMethod);

				// Only Java methods that arrive without arguments get placeholder slots, to be
				// filled by SetArgumentValue.
				if (String.IsNullOrEmpty(arguments))
				{
					if (isJavaMethod)
					{
						OpenArguments(method);
					}
				}


				_level++;
				_stack.Push(method);
				_idstack.Push(id);
				break;

			  case Tags.Message:
			    {

				bool writeMessageEntry = true;

				LogEntry last;
				// With collapse on, a message that repeats the last row of this thread at the same
				// level is not appended; instead a count kept in Arguments is incremented. The
				// first "x" is written with "1" and the second changes it to "2".
				if (_collapse && _log.TryGetLast(out last) && last.Column == this.ID && last.Level == _level - 1 && last.Value == method && last.Flag == LogEntry.Kind.Message)
				{
					writeMessageEntry = false;

					if (!String.IsNullOrEmpty(arguments))
					{
						// A repeated message that carries arguments cannot be folded into a count.
						throw new NotSupportedException("Non-empty message arguments");
					}

					string temp = last.Arguments;
					if (String.IsNullOrEmpty(temp)) 
					{
						temp = "1";
					}

					last.Arguments =
						(Int32.Parse(temp) + 1).ToString();

					_log[_log.Count - 1] = last;
				}

				if (writeMessageEntry)
				{
					if (_collapse && String.IsNullOrEmpty(arguments))
					{
						arguments = "1";
					}
					_log.Add(this.ID, id, timeStamp, _level - 1, LogEntry.Kind.Message, method, arguments, LogEntry.MethodName.None);
				}
				break;
			    }
			  case Tags.Exit:

				if (!isJavaMethod)
				{
					method = "void " + method;
				}

				// Decremented before the stack is unwound so the Exit row lands on its Enter row's
				// level.
				_level--;

			    {

				// Pops frames until the exiting method is found. An exit for a method that was
				// never entered empties the stacks, and Stack.Pop then throws
				// InvalidOperationException.
				while(true)
				{
					string top = _stack.Pop();
					int oldID = _idstack.Pop();

					int indexOfOldID = _indexstack.Pop();

					// unbalanced exit, e.g. exception - jvmti
					if (top != method)
					{
						// A frame left without its own exit gets a "throw Exception" message and
						// an Exit row placed right after its Enter row. Their ids fall between
						// that Enter and the next event: Enter id 30 gives 31 and 32, both below
						// the next 40. The insertions also fire Inserted, which corrects the
						// indexes of the outer frames still on the stack.
						indexOfOldID = _log.InsertAfter(indexOfOldID, ID, oldID+1, _level, LogEntry.Kind.Message, "throw Exception");
						indexOfOldID = _log.InsertAfter(indexOfOldID, ID, oldID+2, _level, LogEntry.Kind.Exit, top);

						_level--;

						indexOfOldID++;

						// Every later row of this thread moves up one level, since the unwound
						// frame no longer encloses them.
						for(; indexOfOldID < _log.Count; indexOfOldID++)
						{
							LogEntry e = _log[indexOfOldID];
							if (e.Column == ID)
							{
								e.Level--;
								_log[indexOfOldID] = e;
							}
						}
						continue;
					}
					break;
				}

				if (_returnValue != null)
				{
					// A return value set by SetReturnValue replaces any exit arguments and is
					// consumed here.
					arguments = "=" + _returnValue;
					_returnValue = null;
				}

				bool addExitEntry = true;

				LogEntry last;
				// With collapse on, a call whose Enter is the last row of this thread becomes a
				// single Message row one level lower, so it looks like a message in its caller.
				// Example: enter "f" with "(1)" and return value 2 give message "f" with arguments
				// "(1)=2".
				if (_collapse && _log.TryGetLast(out last) && last.Column == this.ID && last.Level == _level && last.Value == method && last.Flag == LogEntry.Kind.Enter)
				{
					addExitEntry = false;

					last.Flag = LogEntry.Kind.Message;

					last.Level--;

					string temp = last.Arguments;
					if (String.IsNullOrEmpty(temp)) 
					{
						temp = "";
					}

					if (String.IsNullOrEmpty(arguments))
					{
						arguments = "";
					}

					last.Arguments =
						temp + arguments;

					_log[_log.Count - 1] = last;
				}

		    if (addExitEntry)
		    {

				_log.Add(ID, id, timeStamp, _level, LogEntry.Kind.Exit, method, arguments, isJavaMethod ? LogEntry.MethodName.Java : LogEntry.MethodName.Native);
			}
			    break;
			    }
			  default:
				throw new ArgumentException();
			}
		}

		/// <summary>
		/// Writes any pending argument values into the last Enter row; ThreadFlows.Close calls this
		/// for each flow.
		/// </summary>
		public void Close()
		{
			CloseArguments();
		}
	}

	/// <summary>
	/// Finds or creates the ThreadFlow for a thread name or flow ID, caching the last lookup.
	/// </summary>
	public class ThreadFlows : List<ThreadFlow>
	{
		List<string> _ids = new List<string>();

		/// <summary>
		/// Returns "" for null or empty, strips a leading "#", and otherwise returns a short name
		/// that stays the same for each id: the first distinct id is "o0", the next "o1", and
		/// repeats reuse their name.
		/// </summary>
		public string ObjectName(string objectId)
                {
                        if (String.IsNullOrEmpty(objectId))
                        {
                                return "";
                        }

                        if (objectId.StartsWith("#"))
                        {
                                return objectId.Substring(1);
                        }

                        int index = _ids.IndexOf(objectId);
                        if (index < 0)
                        {
                                _ids.Add(objectId);

                                index = _ids.Count - 1;
                        }

                        return String.Format("o{0}", index);
                }


		private Log _log;
		private bool _collapse;
		private bool _collectPaths;

		public ThreadFlows(Log log)
		{
			_log = log;
		}

		public ThreadFlows(Log log, bool collapse, bool collectPaths)
		{
			_log = log;
			_collapse = collapse;
			_collectPaths = collectPaths;
		}

		private string ThreadIDFormat(string threadName)
		{
			// The number filled in is Count + 1 at creation, so a third flow named "main" gets
			// "JThread3".
			return threadName.StartsWith("Thread-x") ? "CThread{0}" : "JThread{0}";
		}

		/// <summary>
		/// The last flow found. A lookup by name clears the cached ID and a lookup by ID clears the
		/// cached name, so _cached belongs to whichever key is set.
		/// </summary>
		private ThreadFlow _cached;
		private string _cachedFlowName;
		private string _cachedFlowId;

		public ThreadFlow this[string name]
		{
			get
			{
				if (name == _cachedFlowName) return _cached;

				_cachedFlowId = null;

				_cachedFlowName = name;

				for(int i = 0; i < Count; i++)
				{
					ThreadFlow item = this[i];
					if (item.Name == name)
					{
						_cached = item;

						return item;
					}
				}

				// An unknown name creates and appends a new flow, so this indexer does not return
				// null.
				ThreadFlow flow = new ThreadFlow(name, String.Format(ThreadIDFormat(name), Count + 1), _log, _collapse, _collectPaths);

				flow.Index = Count;

				Add(flow);

				_cached = flow;

				return flow;
			}
		}

		public int IndexOf(string flowId)
		{
			if (flowId == _cachedFlowId)
			{
				return _cached.Index;
			}

			_cachedFlowName = null;

			_cachedFlowId = flowId;

			for(int i = 0; i < Count; i++)
			{
				ThreadFlow flow = this[i];
				if (flow.ID == flowId)
				{
					_cached = flow;

					return flow.Index;
				}
			}

			// An unknown ID is not cached, so asking for it again rescans the list.
			_cachedFlowId = null;

			return -1;
		}

		public void Close()
		{
			foreach(ThreadFlow item in this)
			{
				item.Close();
			}
		}
	}

	/// <summary>
	/// The shared list of trace rows written by all ThreadFlows. Row indexes are held by flows, so
	/// insertions must go through InsertAfter.
	/// </summary>
	public class Log : List<LogEntry>
	{
		/// <summary>
		/// Converts hex time stamps to values relative to the first stamp seen. Example: "1f4"
		/// (500) gives 0, then "1fe" (510) gives 10.
		/// </summary>
		public class TimeStamper
		{
			private long _timeStampBase;
			private string _lastTimeStamp;

			public long Add(string timeStamp)
			{
				// An empty stamp reuses the previous one; if no stamp has ever been seen, the
				// result is 0. Non-hex text makes Int64.Parse throw.
				if (String.IsNullOrEmpty(timeStamp)) 
				{
					timeStamp = _lastTimeStamp;
				}

				if (String.IsNullOrEmpty(timeStamp))
				{
					return 0;
				}

				long value = Int64.Parse(timeStamp, System.Globalization.NumberStyles.HexNumber);

				if (String.IsNullOrEmpty(_lastTimeStamp))
				{
					_timeStampBase = value;
				}

				_lastTimeStamp = timeStamp;

				return value - _timeStampBase;

			}

			public static string ConvertTimestamp(int hour, int minute, int second, int miliSecond)
			{
				// Milliseconds since midnight in lower-case hex; 0:00:01.500 gives 1500, which is
				// "5dc".
				return (miliSecond + 1000L * (second + 60L * (minute + 60L * hour))).ToString("x");
			}

			public bool UseMidnightAsBase
			{
				set 
				{
					if (value)
					{
						// Setting a last stamp and a base of 0 stops the first real stamp from
						// becoming the base, so results stay absolute. Clearing the last stamp
						// makes the next stamp the new base.
						_lastTimeStamp = "0";
						_timeStampBase = 0;
					}
					else
					{
						_lastTimeStamp = null;
					}
				}	
			} 
		}

		private TimeStamper _timeStamper = new TimeStamper();

		public bool UseRelativeTime
		{
			 set
			 {
				_timeStamper.UseMidnightAsBase=!value;
			 }
		}

		private List<string> _methods = new List<string>();

		public void AddMethod(string id)
		{
			// Keeps _methods sorted and without duplicates; a negative result is the complement of
			// the insertion point.
			int index = _methods.BinarySearch(id);
			if (index < 0)
			{
				_methods.Insert(~index, id);
			}
		}

		public List<string> GetMethods()
		{
			// Returns the live list, not a copy.
			return _methods;
		}

		public int Add(string column, int id, string timeStamp, int level, LogEntry.Kind flag, string value, string arguments, LogEntry.MethodName containsMethodName)
		{
			LogEntry entry = new LogEntry();

			// Column and Value repeat across many rows, so they are interned; String.Intern throws
			// on null.
			entry.Column = String.Intern(column);
			entry.Value = String.Intern(value);
			entry.ID = id;
			entry.Level = level;
			entry.Flag = flag;
			entry.Arguments = arguments;
			entry.ContainsMethodName = containsMethodName;

			entry.Stamp = _timeStamper.Add(timeStamp);

			base.Add(entry);

			return Count - 1;
		}

		public event Action<int> Inserted;

		/// <summary>
		/// The inserted row gets no time stamp, arguments or method-name kind. The returned index
		/// lets a caller place a second row directly after the first.
		/// </summary>
		public int InsertAfter(int index, string column, int id, int level, LogEntry.Kind flag, string value)
		{
			LogEntry entry = new LogEntry();

			entry.Column = String.Intern(column);
			entry.Value = String.Intern(value);
			entry.ID = id;
			entry.Level = level;
			entry.Flag = flag;
			
			// Inserting moves every later index up by one; each ThreadFlow adjusts the indexes it
			// holds through Inserted.
			Insert(index + 1, entry);

			if (Inserted != null)
			{
				Inserted(index + 1);
			}

			return index + 1;
		}

		/// <summary>
		/// Looks forward from an Enter row, or backward from an Exit row, for the nearest opposite
		/// row with the same column, level and value. Message rows and unpaired rows give -1.
		/// </summary>
		public int FindPairFor(int index)
		{
			LogEntry item = this[index];

			int d;
			LogEntry.Kind flag;
			switch(item.Flag)
			{
				case LogEntry.Kind.Enter:
					d = 1;
					flag = LogEntry.Kind.Exit;
					break;
				case LogEntry.Kind.Exit:
					d = -1;
					flag = LogEntry.Kind.Enter;
					break;
				default:
					return -1;
			}

			index += d;

			while(index >= 0 && index < Count)
			{
				LogEntry candidate = this[index];
				if (candidate.Flag == flag && candidate.Column == item.Column && candidate.Level == item.Level && candidate.Value == item.Value)
				{
					return index;
				}

				index += d;
			}

			return -1;
		}

               public bool TryGetLast(out LogEntry entry)
               {
                        if (Count > 0)
                        {
                                entry = this[Count-1];

                                return true;
                        }
                        else
                        {
                                entry = new LogEntry();

                                return false;
                        }
               }

		/// <summary>
		/// Walks from index to the matching Exit row, or to the end of the log, and collects one
		/// "Flag Value" line for each row of the same column; other threads' rows are skipped. The
		/// result is "0" for an empty body, otherwise the row count, a dot and the MD5 in hex, such
		/// as "2." followed by 32 hex digits.
		/// </summary>
		private string CalculateHash(int index, string column, string endValue, int endLevel)
		{
			int sentenceCount = 0;

			StringBuilder sb = new StringBuilder();

			for(; index < Count; index++)
			{
				LogEntry item = this[index];

				if (item.Flag == LogEntry.Kind.Exit  && item.Level == endLevel && item.Column == column && item.Value == endValue)
				{
					break;
				}
					
				if (item.Column == column)
				{
					sentenceCount++;

					sb.AppendLine(item.Flag.ToString() + " " + item.Value);
				}
			}

			if (sb.Length == 0)
			{
				return sentenceCount.ToString();
			}

			MemoryStream input = new MemoryStream();
				
			try
			{
				byte[] buff = Encoding.ASCII.GetBytes(sb.ToString());
				input.Write(buff, 0, buff.Length);

				input.Position = 0;

				HashAlgorithm md5 = new MD5CryptoServiceProvider();

				byte[] result = md5.ComputeHash(input);
				md5.Dispose();

				string s = "";

				for(int j=0; j < result.Length;j++)
				{
					s += result[j].ToString("x2");
				}
				return sentenceCount.ToString() + "." + s;
			}
			finally
			{
				input.Dispose();
			}
		}

		/// <summary>
		/// Hashes every Enter row that has no hash yet; rows that already have one are kept, so
		/// calling this again does not recompute them.
		/// </summary>
		public void CalculateHashes()
		{
			int i=0;
			while(i < Count)
			{
				LogEntry entry = this[i];

				if (entry.Flag == LogEntry.Kind.Enter && String.IsNullOrEmpty(entry.Hash))
				{
					entry.Hash = CalculateHash(i+1, entry.Column, entry.Value, entry.Level);
					this[i] = entry;

					i++;
				}
				else
				{
					i++;
				}
			}
		}
	}

	/// <summary>
	/// Maps words to integer IDs. The list is loaded from a file whose first line is a header and
	/// whose other lines are "word;HEXID", and it is written back on dispose.
	/// </summary>
	public class WordList : IDisposable
        {
		enum SortMode : int
		{
			None,
			ByWord,
			ByID
		}

                struct Entry
                {
                        public string Word;
                        public int ID;
                }

                class WordComparer : System.Collections.Generic.IComparer<Entry>
                {
                        public int Compare(Entry x, Entry y)
                        {
                                return String.Compare(x.Word, y.Word, false);
                        }
                }

                class IDComparer : System.Collections.Generic.IComparer<Entry>
                {
                        public int Compare(Entry x, Entry y)
                        {
                                return x.ID - y.ID;
                        }
                }

		SortMode _sorted;
		/// <summary>
		/// The list is sorted only when the lookup mode changes, so runs of lookups by the same key
		/// do not re-sort. Add resets the mode to None, which forces a sort on the next lookup.
		/// </summary>
		SortMode Sorted
		{
			get { return _sorted; }
			set 
			{ 
				if (_sorted != value)
				{
					_sorted = value;
					switch (_sorted)
					{ 
						case SortMode.ByWord:
							_items.Sort(new WordComparer());
							break;
						case SortMode.ByID:
							_items.Sort(new IDComparer());
							break;
					}
				}
			}
		}

		List<Entry> _items = new System.Collections.Generic.List<Entry>();
                private string _fileName;

                /// <summary>
                /// Highest ID loaded or handed out; new words get the next value.
                /// </summary>
                private int _max;

                public bool Modified;

                public WordList()
                {
                }

                private const string WordSeparator = ";";

                public WordList(string fileName)
                {
                        _fileName = Path.GetFullPath(fileName);
                        if (File.Exists(_fileName))
                        {
                                TextReader stream = System.Text.FileStream.CreateReader(_fileName);
                                try
                                {
                                        // The first line is a header and is skipped.
                                        string line = stream.ReadLine();
                                        if (line != null)
                                        {
                                                while ((line = stream.ReadLine()) != null)
                                                {
                                                        line = line.Trim();
                                                        if (!string.IsNullOrEmpty(line))
                                                        {
                                                                // The split is at the last separator, so a word may
                                                                // itself contain ";". A line without one throws
                                                                // ArgumentException. Example: "a;b;1A" gives word
                                                                // "a;b" and ID 26.
                                                                int i = line.LastIndexOf(WordSeparator);
                                                                if (i < 0)
                                                                {
                                                                        throw new ArgumentException();
                                                                }
                                                                Entry entry = new Entry();
                                                                entry.Word = line.Substring(0, i);
                                                                entry.ID = Int32.Parse(line.Substring(i + WordSeparator.Length), System.Globalization.NumberStyles.HexNumber);

                                                                _items.Add(entry);

                                                                if (entry.ID > _max)
                                                                {
                                                                        _max = entry.ID;
                                                                }
                                                        }
                                                }
                                        }
                                }
                                finally
                                {
                                        stream.Dispose();
                                }
                        }
                }

                /// <summary>
                /// Returns the existing ID of a known word; otherwise assigns _max + 1, so the
                /// first word added to an empty list gets 1.
                /// </summary>
                public int Add(string word)
                {
                        int index = IndexOf(word);
                        if (index < 0)
                        {
                                _max++;

                                index = _max;

                                Entry entry = new Entry();

                                entry.Word = word;
                                entry.ID = index;

                                _items.Add(entry);

                                Sorted = SortMode.None;

                                Modified = true;
                        }
                        return index;
                }
                /// <summary>
                /// Returns null for an unknown code.
                /// </summary>
                public string At(int code)
                {
                        return IndexOf(code);
                }
                private int IndexOf(string word)
                {
                        Sorted = SortMode.ByWord;
			Entry key = new Entry();
			key.Word = word;
                        // BinarySearch needs the list ordered by word, which the Sorted setter
                        // above has just ensured.
                        int i = _items.BinarySearch(0, _items.Count, key, new WordComparer());
                        if (i < 0)
                        {
                                return -1;
                        }
                        else
                        {
                                return _items[i].ID;
                        }
                }
                private string IndexOf(int code)
                {
                        Sorted = SortMode.ByID;
			
			Entry key = new Entry();
			key.ID = code;

                        int i = _items.BinarySearch(0, _items.Count, key, new IDComparer());
                        if (i < 0)
                        {
                                return null;
                        }
                        else
                        {
                                return _items[i].Word;
                        }
                }

                /// <summary>
                /// Writes the file back only when words were added to a list that has a file. The
                /// finalizer also calls this, so an undisposed list writes from the finalizer thread.
                /// </summary>
                private void Close()
                {
                        if (Modified && _fileName != null)
                        {
                                TextWriter stream = new StreamWriter(_fileName, false);
                                try
                                {
                                        stream.WriteLine("Word" + WordSeparator + "ID");

                                        for(int i = 0; i < _items.Count; i++)
                                        {
                                                Entry entry = _items[i];

                                                // IDs are written as upper-case hex, which the
                                                // HexNumber parse in the constructor reads back.
                                                stream.WriteLine(entry.Word + WordSeparator + entry.ID.ToString("X"));
                                        }
                                }
                                finally
                                {
                                        stream.Dispose();
                                }
                        }
                }

                #region IDisposable Members

                public void Dispose()
                {
                        Dispose(true);
                        // Suppressing finalization keeps the finalizer from writing the file a
                        // second time.
                        GC.SuppressFinalize(this);
                } // Dispose

                private void Dispose(bool disposing)
                {
                        Close();
                } // Dispose    
		
                ~WordList()
                {
                        Dispose(false);
                }

                #endregion
        }
}

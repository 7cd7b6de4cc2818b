namespace JavaUtils.Trace
{
	/// <summary>
	/// One decoded line of a trace log: an enter, an exit or a message of one thread.
	/// </summary>
	public struct LogEntry
	{
		public enum Kind
		{
			Enter,
			Exit,
			Message
		}

		/// <summary>
		/// Native names ("void Ns::Cls::fn(...)") are typed but not Java descriptors.
		/// </summary>
		public enum MethodName
		{
			None,
			Java,
			OtherButTyped,
			Native = OtherButTyped
		}

		public string Column;
		public string Value;
		public int ID;
		public int Level;
		public Kind Flag;
		public string Arguments;
		public MethodName ContainsMethodName;
		public long Stamp;
		public string Hash;
	}
}

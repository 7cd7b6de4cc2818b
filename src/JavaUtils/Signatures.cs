/*
 * Provides shared descriptors for the java.lang.Object monitor, wait and notify operations and for
 * array length, and builds descriptors for synthetic field setters.
 */
using System;

namespace JavaUtils
{
	public class Signatures
	{
		/// <summary>
		/// Monitor and Synchronize share the method name "&lt;synchronized&gt;" and differ only in
		/// their parameter lists.
		/// </summary>
		public static MethodSignature Monitor = new MethodSignature("java.lang.Object", "<synchronized>", "java.lang.Object (java.ByteCode)");
		public static MethodSignature ArrayLength = new MethodSignature("java.lang.Array", "getLength", "int ()");
		public static MethodSignature Synchronize = new MethodSignature("java.lang.Object", "<synchronized>", "java.lang.Object (java.ByteCode, java.lang.Object[])");
		public static MethodSignature Wait = new MethodSignature("java.lang.Object", "wait", "void ()");
		public static MethodSignature WaitLong = new MethodSignature("java.lang.Object", "wait", "void (long)");
		public static MethodSignature WaitLongInt = new MethodSignature("java.lang.Object", "wait", "void (long, int)");
		public static MethodSignature Notify = new MethodSignature("java.lang.Object", "notify", "void ()");
		public static MethodSignature NotifyAll = new MethodSignature("java.lang.Object", "notifyAll", "void ()");
		public static MethodSignature SetField(string className, string fieldName, string fieldType)
		{
			// For example, SetField("a.B", "count", "int") yields method "_set_count" with
			// signature "void (int)".
			return new MethodSignature(className, "_set_" + fieldName, "void (" + fieldType + ")");
		}
	}
}

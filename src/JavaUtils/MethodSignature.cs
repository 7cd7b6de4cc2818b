/*
 * Bundles a Java method's class, name and signature with an Id computed from them.
 */
namespace JavaUtils
{
	public class MethodSignature
	{
		public string Id;
		public string ClassName;
		public string MethodName;
		public string Signature;

		public MethodSignature(string className, string methodName, string signature)
		{
			ClassName = className;
			MethodName = methodName;
			Signature = signature;

			// Id is computed once here, so later changes to the three public fields do not update
			// it.
			Id = Java.Assembler.ASM.ClassFile.GetMethodDescriptor(className, methodName, signature);
		}
	}
}

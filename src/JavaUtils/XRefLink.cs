/*
 * Holds one directed link between two cross-reference nodes, with its kind, weight, trace state,
 * id and the id of the link grouping it.
 */
namespace JavaUtils {
	public class XRefLink {
		public XRefNode From;
		public XRefNode To;
		public int Weight;

		//
		// Data for creation of hierarchical output.
		//
		public int CountOfGroupedLinks;

		public enum LinkKinds {
			ClassToClassCall,
			MethodToMethodCall,
			PackageToPackageCall,
			Contains,
		}

		public LinkKinds LinkKind;

		public int UniqueId;
		public int UniqueIdOfParent;
		public string Url;
		public TraceStatus Trace = TraceStatus.Undefined;
	}
}

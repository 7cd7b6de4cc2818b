using System.Collections.Generic;

namespace JavaUtils {
	/// <summary>
	/// The links of a cross-reference; a link is unique by its ends and kind.
	/// </summary>
	public class CrossReferenceLinks : List<XRefLink> {
		int _uniqueIdSeed = 1;

		/// <summary>
		/// An existing link is returned, one heavier when countWeight; a new one weighs 1, or 0
		/// without countWeight.
		/// </summary>
		public XRefLink Add(XRefNode from, XRefNode to, XRefLink.LinkKinds kind, bool countWeight) {
			foreach(XRefLink item in this) {
				if(item.From == from && item.To == to && item.LinkKind == kind) {
					if(countWeight == true) {
						item.Weight++;
					}
					return item;
				}
			}

			XRefLink link = new XRefLink();
			link.From = from;
			link.To = to;
			link.LinkKind = kind;
			link.Weight = countWeight ? 1 : 0;
			link.UniqueId = _uniqueIdSeed;
			_uniqueIdSeed++;
			Add(link);
			return link;
		}

		public XRefLink Find(XRefNode from, XRefNode to) {
			foreach(XRefLink item in this) {
				if(item.From == from && item.To == to) {
					return item;
				}
			}
			return null;
		}

		public XRefLink Find(string idA, string idB) {
			foreach(XRefLink item in this) {
				if(item.From.Id == idA && item.To.Id == idB) {
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// Shifts every id, and every non-zero parent id, by offset; returns offset + Count.
		/// </summary>
		public int OffsetIndexes(int offset) {
			_uniqueIdSeed += offset;
			foreach(XRefLink item in this) {
				item.UniqueId += offset;
				if(item.UniqueIdOfParent > 0) {
					item.UniqueIdOfParent += offset;
				}
			}
			return offset + Count;
		}
	}
}

using System.Collections.Generic;

namespace System.Xml
{
	/// <summary>
	/// Walks a node: BeginVisit, Visit for each attribute, the children, then EndVisit. A node
	/// removed in BeginVisit is not walked further, and children are walked from a copy of the list
	/// taken after BeginVisit, so visitors may remove and replace nodes.
	/// </summary>
	public class XmlNodeVisitor
	{
		public virtual void BeginVisit(XmlNode node)
		{
		}

		public virtual void Visit(XmlNode node, XmlAttribute attribute)
		{
		}

		public virtual void EndVisit(XmlNode node)
		{
		}

		public void Walk(XmlNode node)
		{
			BeginVisit(node);
			if (node.ParentNode == null && node.NodeType != XmlNodeType.Document)
				return;
			if (node.Attributes != null)
			{
				List<XmlAttribute> attributes = new List<XmlAttribute>();
				foreach (XmlAttribute attribute in node.Attributes)
					attributes.Add(attribute);
				foreach (XmlAttribute attribute in attributes)
					Visit(node, attribute);
			}
			List<XmlNode> children = new List<XmlNode>();
			foreach (XmlNode child in node.ChildNodes)
				children.Add(child);
			foreach (XmlNode child in children)
				Walk(child);
			EndVisit(node);
		}
	}
}

/*
 * Collects edges between described nodes and writes them as a GraphML file. Nodes are merged by
 * context and text and kept in first-seen order, so node ids n0, n1, and so on follow that order.
 * Edges are kept as added, duplicates included, and numbered e0, e1, and so on. SaveTo declares
 * the data keys, then writes every node with its non-empty data, then every edge that refers to
 * those node ids.
 */
using System.Collections.Generic;
using System.Xml;

namespace JavaUtils
{
	/// <summary>
	/// A graph saved as GraphML: one node for each distinct context and text, with label,
	/// description, url and helper data; an edge is labelled with its text or its weight.
	/// </summary>
	public class Graph
	{
		public class NodeDescriptor
		{
			public string Context;
			public string Text;
			public string Description;
			public string Url;
			public bool IsHelperNode;

			public NodeDescriptor(string context, string text, string description, string url)
			{
				Context = context;
				Text = text;
				Description = description;
				Url = url;
			}

			/// <summary>
			/// The line break separates context from text, so ("a", "bc") and ("ab", "c") give
			/// different keys.
			/// </summary>
			internal string Key
			{
				get { return Context + "\n" + Text; }
			}
		}

		public class EdgeDescriptor
		{
			public string Text;
			public string Description;
			public string Url;
			/// <summary>
			/// Edges are directed unless this is cleared; SaveTo writes directed="false" only for
			/// cleared edges, since the graph's default is directed.
			/// </summary>
			public bool Directed = true;

			public EdgeDescriptor(string text)
			{
				Text = text;
			}

			public EdgeDescriptor(string text, string description, string url)
			{
				Text = text;
				Description = description;
				Url = url;
			}

			public EdgeDescriptor(long weight, string description, string url)
			{
				Text = weight.ToString();
				Description = description;
				Url = url;
			}
		}

		private class Edge
		{
			public NodeDescriptor From;
			public NodeDescriptor To;
			public EdgeDescriptor Descriptor;
		}

		private Dictionary<string, NodeDescriptor> _nodes = new Dictionary<string, NodeDescriptor>();
		/// <summary>
		/// Dictionary enumeration order is not guaranteed, so this list fixes the order in which
		/// nodes are written and numbered.
		/// </summary>
		private List<string> _order = new List<string>();
		private List<Edge> _edges = new List<Edge>();

		/// <summary>
		/// A node met again keeps its first descriptor, except that helper and url are taken from
		/// whichever sets them.
		/// </summary>
		private NodeDescriptor AddNode(NodeDescriptor node)
		{
			NodeDescriptor known;
			if (_nodes.TryGetValue(node.Key, out known))
			{
				// An existing url is never replaced, and a helper flag once set stays set.
				if (string.IsNullOrEmpty(known.Url))
					known.Url = node.Url;
				known.IsHelperNode |= node.IsHelperNode;
				return known;
			}
			_nodes.Add(node.Key, node);
			_order.Add(node.Key);
			return node;
		}

		public void Add(NodeDescriptor from, NodeDescriptor to, EdgeDescriptor edge)
		{
			Edge item = new Edge();
			// The edge holds the stored descriptor that AddNode returns, so its Key finds the
			// node's id when the graph is saved.
			item.From = AddNode(from);
			item.To = AddNode(to);
			item.Descriptor = edge;
			_edges.Add(item);
		}

		private static void WriteKey(XmlWriter writer, string id, string target, string name, string type)
		{
			writer.WriteStartElement("key");
			writer.WriteAttributeString("id", id);
			writer.WriteAttributeString("for", target);
			writer.WriteAttributeString("attr.name", name);
			writer.WriteAttributeString("attr.type", type);
			writer.WriteEndElement();
		}

		private static void WriteData(XmlWriter writer, string key, string value)
		{
			// Null or empty values write no data element, so a reader sees the key as absent
			// rather than blank.
			if (string.IsNullOrEmpty(value))
				return;
			writer.WriteStartElement("data");
			writer.WriteAttributeString("key", key);
			writer.WriteString(value);
			writer.WriteEndElement();
		}

		public void SaveTo(string fileName)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			using (XmlWriter writer = XmlWriter.Create(fileName, settings))
			{
				writer.WriteStartElement("graphml", "http://graphml.graphdrawing.org/xmlns");
				WriteKey(writer, "label", "node", "label", "string");
				WriteKey(writer, "description", "node", "description", "string");
				WriteKey(writer, "url", "node", "url", "string");
				WriteKey(writer, "helper", "node", "helper", "boolean");
				WriteKey(writer, "elabel", "edge", "label", "string");
				WriteKey(writer, "edescription", "edge", "description", "string");
				WriteKey(writer, "eurl", "edge", "url", "string");
				writer.WriteStartElement("graph");
				writer.WriteAttributeString("id", "G");
				writer.WriteAttributeString("edgedefault", "directed");

				Dictionary<string, string> ids = new Dictionary<string, string>();
				foreach (string key in _order)
				{
					NodeDescriptor node = _nodes[key];
					// Ids come from the count of nodes written so far: the third node becomes
					// "n2".
					string id = "n" + ids.Count;
					ids.Add(key, id);
					writer.WriteStartElement("node");
					writer.WriteAttributeString("id", id);
					WriteData(writer, "label", node.Text);
					WriteData(writer, "description", node.Description);
					WriteData(writer, "url", node.Url);
					if (node.IsHelperNode)
						WriteData(writer, "helper", "true");
					writer.WriteEndElement();
				}
				for (int i = 0; i < _edges.Count; i++)
				{
					Edge edge = _edges[i];
					writer.WriteStartElement("edge");
					writer.WriteAttributeString("id", "e" + i);
					// Both ends of every edge were added through AddNode, so both keys are present
					// in ids.
					writer.WriteAttributeString("source", ids[edge.From.Key]);
					writer.WriteAttributeString("target", ids[edge.To.Key]);
					if (!edge.Descriptor.Directed)
						writer.WriteAttributeString("directed", "false");
					WriteData(writer, "elabel", edge.Descriptor.Text);
					WriteData(writer, "edescription", edge.Descriptor.Description);
					WriteData(writer, "eurl", edge.Descriptor.Url);
					writer.WriteEndElement();
				}
				// These two calls close the graph element and then the graphml element.
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
		}
	}
}

/*
 * Builds a cross-reference of Java-style components (packages, classes, interfaces and methods) as
 * a list of nodes, plus an optional set of links between them. Recording a method call through
 * LinkMethods adds the method-to-method link along with the class-to-class and package-to-package
 * links above it, and ties each level to its container with Contains links and parent ids. Nodes
 * get sequential unique ids that Find(int) maps straight to list indexes, and the offset methods
 * shift those ids so several cross-references can share one numbering. The components and links
 * can be written to and read back from tables through Xls, or drawn as graphs with optional
 * drill-down files per package, class, method or link.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace JavaUtils {
	/// <summary>
	/// The node list is the component store, and _links stays null when links are disabled; every
	/// link-based member then returns null, returns early or throws.
	/// </summary>
	public class CrossReference : List<XRefNode> {
		/// <summary>
		/// Next id to hand out; it starts at 1, so a parent id of 0 means "no parent".
		/// </summary>
		int _uniqueIdSeed;
		/// <summary>
		/// Id of the node at list index 0; Find(int) subtracts it to get an index, and
		/// OffsetNodeIndexes moves it together with the node ids.
		/// </summary>
		int _uniqueIdMin;
		CrossReferenceLinks _links;

		public CrossReferenceLinks Links {
			get { return _links; }
		}

		public CrossReference(bool useLinks) {
			_uniqueIdSeed = 1;
			_uniqueIdMin = _uniqueIdSeed;
			if(useLinks == true) {
				_links = new CrossReferenceLinks();
			}
		}

		DataColumn AddColumn(DataTable t, string columnName) {
			return AddColumn(t, columnName, typeof(string));
		}

		/// <summary>
		/// Reuses a column that already exists under this name and ignores the requested type, so
		/// several saves can append rows to one shared table.
		/// </summary>
		DataColumn AddColumn(DataTable t, string columnName, Type columnDataType) {
			if(t.Columns.Contains(columnName) == true) {
				return t.Columns[columnName];
			}
			DataColumn column = new DataColumn();
			column.ColumnName = columnName;
			column.DataType = columnDataType;
			t.Columns.Add(column);
			return column;
		}

		DataColumn GetColumn(DataTable t, string columnName) {
			if(t.Columns.Contains(columnName) == true) {
				return t.Columns[columnName];
			}
			return null;
		}

		/// <summary>
		/// A node matching all five keys at the same location is returned instead of added, so
		/// repeated calls are idempotent; the same item at a different location still becomes a
		/// separate node.
		/// </summary>
		public XRefNode Add(string className, string itemName, string itemSignature, XRefNode.ItemKinds itemKind, XRefNode.Locations location) {
			XRefNode node = new XRefNode();

			node.ClassName = className;
			node.ItemName = itemName;
			node.ItemSignature = itemSignature;
			node.ItemKind = itemKind;
			node.Location = location;

			XRefNode existingNode = Find(node.ClassName, node.ItemName, node.ItemSignature, node.ItemKind, node.Location);
			if(existingNode != null) {
				//
				// New node already exists, so return existing one.
				//
				return existingNode;
			}

			// Ids are handed out only to appended nodes, which keeps them contiguous in list
			// order, the invariant Find(int) depends on.
			node.UniqueId = _uniqueIdSeed;
			_uniqueIdSeed++;

			Add(node);
			return node;
		}

		/// <summary>
		/// Reports 0 when links are disabled, otherwise nodes plus links.
		/// </summary>
		public int ProgressCount {
			get {
				if(_links == null) {
					return 0;
				}
				return Count + _links.Count;
			}
		}

		/// <summary>
		/// The method's ClassName is a full class name such as "a.b.C"; it is looked up as a class,
		/// then as an interface, and only when neither exists is a class created at the method's
		/// location.
		/// </summary>
		XRefNode AddMethodContainer(XRefNode item) {
			XRefNode container = FindClass(item.ClassName, XRefNode.Locations.Any);
			if(container == null) {
				container = FindInterface(item.ClassName, XRefNode.Locations.Any);
				if(container == null) {
					container = AddClass(item.ClassName, item.Location);
				}
			}
			return container;
		}

		/// <summary>
		/// The first parent assigned wins, and this guard also keeps a Contains link from being
		/// added twice for one child. It needs _links to be set.
		/// </summary>
		void LinkParentChild(XRefNode parent, XRefNode child) {
			if(parent != null && child != null && child.UniqueIdOfParent == 0) {
				//
				// Pre-existing parent of child has precedence.
				//
				child.UniqueIdOfParent = parent.UniqueId;
				parent.CountOfGroupedComponents++;
				_links.Add(parent, child, XRefLink.LinkKinds.Contains, false);
			}
		}

		/// <summary>
		/// Groups a link under a higher-level link by id and counts it there; unlike the node
		/// overload it adds no Contains link.
		/// </summary>
		void LinkParentChild(XRefLink parent, XRefLink child) {
			if(parent != null && child != null && child.UniqueIdOfParent == 0) {
				//
				// Pre-existing parent of child has precedence.
				//
				child.UniqueIdOfParent = parent.UniqueId;
				parent.CountOfGroupedLinks++;
			}
		}

		/// <summary>
		/// Returns null for a null or empty name. Otherwise it finds or adds the package and then
		/// recurses on the prefix before the last dot, so "a.b.c" also creates "a.b" and "a", each
		/// linked as parent of the next.
		/// </summary>
		XRefNode AddPackage(string packageName, XRefNode.Locations location) {
			if(string.IsNullOrEmpty(packageName) == true) {
				return null;
			}

			// Any location is accepted here, so a package is shared across locations once it
			// exists.
			XRefNode package = Find(packageName, null, null, XRefNode.ItemKinds.Package, XRefNode.Locations.Any);
			if(package == null) {
				package = Add(packageName, null, null, XRefNode.ItemKinds.Package, location);
			}

			int pos = packageName.LastIndexOf(".");
			if(pos >= 0) {
				XRefNode subpackage = AddPackage(packageName.Substring(0, pos), location);
				LinkParentChild(subpackage, package);
			}
			return package;
		}

		/// <summary>
		/// A class node's ClassName holds its package part (AddClass splits it off), so this
		/// resolves the class's package, using "&lt;default&gt;" when there is none.
		/// </summary>
		XRefNode AddClassContainer(XRefNode item) {
			string parentClassName;
			if(string.IsNullOrEmpty(item.ClassName) == true) {
				parentClassName = "<default>";
			} else {
				parentClassName = item.ClassName;
			}
			return AddPackage(parentClassName, item.Location);
		}

		/// <summary>
		/// Called with the two class nodes that LinkClasses resolved, not with methods.
		/// </summary>
		XRefLink LinkPackages(XRefNode sourceClass, XRefNode targetClass) {
			XRefNode sourceParent = AddClassContainer(sourceClass);
			XRefNode targetParent = AddClassContainer(targetClass);
			return _links.Add(sourceParent, targetParent, XRefLink.LinkKinds.PackageToPackageCall, true);
		}

		/// <summary>
		/// Creates the class-level link for a method call and groups it under the package-level
		/// link; the class containers become children of the package nodes.
		/// </summary>
		XRefLink LinkClasses(XRefNode sourceMethod, XRefNode targetMethod) {
			XRefNode sourceParent = AddMethodContainer(sourceMethod);
			XRefNode targetParent = AddMethodContainer(targetMethod);

			XRefLink packageLink = LinkPackages(sourceParent, targetParent);
			LinkParentChild(packageLink.From, sourceParent);
			LinkParentChild(packageLink.To, targetParent);

			XRefLink link = _links.Add(sourceParent, targetParent, XRefLink.LinkKinds.ClassToClassCall, true);
			LinkParentChild(packageLink, link);

			return link;
		}

		/// <summary>
		/// Marks both methods and the new method link as Maybe for tracing, then builds the
		/// hierarchy top-down: packages, classes and finally the method link, grouped under the
		/// class link.
		/// </summary>
		public XRefLink LinkMethods(XRefNode sourceMethod, XRefNode targetMethod) {
			if(_links == null) {
				//
				// Abort if linking should not be done.
				//
				return null;
			}

			// Only checked once links are enabled, so with links disabled null arguments are
			// accepted silently.
			if(sourceMethod == null || targetMethod == null) {
				throw new ArgumentNullException();
			}

			//
			// Persue tracing.
			//
			sourceMethod.Trace = TraceStatus.Maybe;
			targetMethod.Trace = TraceStatus.Maybe;

			XRefLink classLink = LinkClasses(sourceMethod, targetMethod);
			LinkParentChild(classLink.From, sourceMethod);
			LinkParentChild(classLink.To, targetMethod);

			XRefLink link = _links.Add(sourceMethod, targetMethod, XRefLink.LinkKinds.MethodToMethodCall, true);
			link.Trace = TraceStatus.Maybe;
			LinkParentChild(classLink, link);
			return link;
		}

		/// <summary>
		/// Splits at the last dot: "a.b.C" gives root "a.b" and item "C"; a name without a dot
		/// gives a null root and the whole name as item. A null className throws.
		/// </summary>
		static void SplitClassName(string className, out string rootName, out string itemName) {
			int pos = className.LastIndexOf(".");
			if(pos < 0) {
				rootName = null;
				itemName = className;
			} else {
				rootName = className.Substring(0, pos);
				itemName = className.Substring(pos + 1);
			}
		}

		public XRefNode AddClass(string className, XRefNode.Locations location) {
			string rootName;
			string itemName;

			SplitClassName(className, out rootName, out itemName);
			return Add(rootName, itemName, null, XRefNode.ItemKinds.Class, location);
		}

		public XRefNode AddInterface(string className, XRefNode.Locations location) {
			string rootName;
			string itemName;

			SplitClassName(className, out rootName, out itemName);
			return Add(rootName, itemName, null, XRefNode.ItemKinds.Interface, location);
		}

		/// <summary>
		/// Linear scan comparing Id; the load methods use it for every table row.
		/// </summary>
		public XRefNode Find(string id) {
			foreach(XRefNode item in this) {
				if(item.Id == id) {
					return item;
				}
			}
			return null;
		}

		public XRefLink Find(XRefNode left, XRefNode right) {
			if(_links == null) {
				return null;
			}
			return _links.Find(left, right);
		}

		/// <summary>
		/// Locations.Any as the argument acts as a wildcard, while a stored node's location must
		/// match exactly otherwise.
		/// </summary>
		public XRefNode Find(string className, string itemName, string itemSignature, XRefNode.ItemKinds itemKind, XRefNode.Locations location) {
			foreach(XRefNode item in this) {
				if(item.ClassName == className && item.ItemName == itemName && item.ItemSignature == itemSignature && item.ItemKind == itemKind) {
					if(item.Location == location || location == XRefNode.Locations.Any) {
						return item;
					}
				}
			}
			return null;
		}

		public XRefNode FindClass(string className, XRefNode.Locations location) {
			string rootName;
			string itemName;

			SplitClassName(className, out rootName, out itemName);
			return Find(rootName, itemName, null, XRefNode.ItemKinds.Class, location);
		}

		public XRefNode FindInterface(string className, XRefNode.Locations location) {
			string rootName;
			string itemName;

			SplitClassName(className, out rootName, out itemName);
			return Find(rootName, itemName, null, XRefNode.ItemKinds.Interface, location);
		}

		/// <summary>
		/// Plain methods take precedence over abstract ones with the same name and signature.
		/// </summary>
		public XRefNode FindMethod(string className, string itemName, string itemSignature) {
			XRefNode node = Find(className, itemName, itemSignature, XRefNode.ItemKinds.Method, XRefNode.Locations.Any);
			if(node == null) {
				node = Find(className, itemName, itemSignature, XRefNode.ItemKinds.AbstractMethod, XRefNode.Locations.Any);
			}
			return node;
		}

		/// <summary>
		/// Shifts every node id and any non-zero parent id by offset, so zero still means "no
		/// parent". It returns the next free offset: with offset 5 and 3 nodes, ids 1..3 become
		/// 6..8 and 8 is returned.
		/// </summary>
		public int OffsetNodeIndexes(int offset) {
			_uniqueIdMin += offset;
			for(int i = 0; i < Count; i++) {
				XRefNode item = this[i];
				item.UniqueId += offset;
				if(item.UniqueIdOfParent > 0) {
					item.UniqueIdOfParent += offset;
				}
			}

			return offset + Count;
		}

		public int OffsetLinkIndexes(int offset) {
			return _links.OffsetIndexes(offset);
		}

		/// <summary>
		/// Id 0 gives null, since it stands for "no parent". Any other id must map to its own
		/// index: with _uniqueIdMin 6, id 8 is index 2. A miss throws instead of returning null.
		/// </summary>
		public XRefNode Find(int uniqueId) {
			if(uniqueId == 0) {
				return null;
			}

			int index = uniqueId - _uniqueIdMin;
			if(index >= 0 && index < Count && this[index].UniqueId == uniqueId) {
				return this[index];
			}
			throw new ApplicationException("CrossReference.Find() is broken");
		}

		public void SetThread(string threadName) {
			for(int i = 0; i < Count; i++) {
				this[i].ThreadName = threadName;
			}
		}

		/// <summary>
		/// A null cell and an empty text both count as missing.
		/// </summary>
		bool Fetch(DataRow row, DataColumn column, out string value) {
			value = null;
			if(row.IsNull(column) == true) {
				return false;
			}

			value = row[column].ToString();
			if(string.IsNullOrEmpty(value) == true) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Enum.Parse is case-sensitive here, so an unrecognised status text makes the row be
		/// skipped rather than failing the load.
		/// </summary>
		bool FetchTraceStatus(DataRow row, DataColumn idColumn, DataColumn traceColumn, out string id, out TraceStatus status) {
			id = null;
			status = TraceStatus.Undefined;
			string statusText;

			if(Fetch(row, idColumn, out id) == false ||
				Fetch(row, traceColumn, out statusText) == false) {
				return false;
			}

			try {
				status = (TraceStatus)Enum.Parse(typeof(TraceStatus), statusText);
			} catch(Exception) {
				return false;
			}
			return true;
		}

		bool FetchTraceStatus(DataRow row, DataColumn idColumnA, DataColumn idColumnB, DataColumn traceColumn, out string idA, out string idB, out TraceStatus status) {
			idA = null;
			idB = null;
			status = TraceStatus.Undefined;
			string statusText;

			if(Fetch(row, idColumnA, out idA) == false ||
				Fetch(row, idColumnB, out idB) == false ||
				Fetch(row, traceColumn, out statusText) == false) {
				return false;
			}

			try {
				status = (TraceStatus)Enum.Parse(typeof(TraceStatus), statusText);
			} catch(Exception) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// A sheet without Trace or Id columns is ignored silently. Rows are matched to nodes by
		/// Id, and ids that are not found are skipped.
		/// </summary>
		void LoadComponentsTraceStatus(string fileName) {
			DataTable t = null;

			try {
				t = Xls.LoadTable(fileName, "Components");
				DataColumn traceColumn = GetColumn(t, "Trace");
				DataColumn idColumn = GetColumn(t, "Id");
				if(traceColumn == null ||
					idColumn == null) {
					return;
				}

				Progress.SetRange(t.Rows.Count);
				foreach(DataRow row in t.Rows) {
					TraceStatus status;
					string id;
					if(FetchTraceStatus(row, idColumn, traceColumn, out id, out status) == true) {
						XRefNode node = Find(id);
						if(node != null) {
							node.Trace = status;
						}
					}
					Progress.Step();
				}
			} finally {
				if(t != null) {
					t.Dispose();
				}
			}
		}

		/// <summary>
		/// Optional cells are left null: parent id 0, Location Any, empty Url, weight 0 and an
		/// Undefined trace. The Trace column exists only when useTraceStatus is set.
		/// </summary>
		protected void SaveComponents(DataTable t, string threadName, bool useTraceStatus) {
			DataColumn UniqueIdColumn = AddColumn(t, "ComponentNo", typeof(int));
			DataColumn ParentComponentNoColumn = AddColumn(t, "ParentComponentNo", typeof(int));
			DataColumn threadColumn = AddColumn(t, "Thread");
			DataColumn idColumn = AddColumn(t, "Id");
			DataColumn classNameColumn = AddColumn(t, "NameSpace");
			DataColumn itemNameColumn = AddColumn(t, "ItemName");
			DataColumn parameterColumn = AddColumn(t, "ItemSignature");
			DataColumn kindColumn = AddColumn(t, "ItemKind");
			DataColumn traceColumn = null;
			if(useTraceStatus == true) {
				traceColumn = AddColumn(t, "Trace");
			}
			DataColumn weightColumn = AddColumn(t, "Weight", typeof(int));
			DataColumn locationColumn = AddColumn(t, "Location");
			DataColumn urlColumn = AddColumn(t, "Url");

			for(int i = 0; i < Count; i++) {
				XRefNode item = this[i];
				DataRow row = t.NewRow();
				row[UniqueIdColumn] = item.UniqueId;
				if(item.UniqueIdOfParent > 0) {
					row[ParentComponentNoColumn] = item.UniqueIdOfParent;
				}
				row[threadColumn] = threadName;
				row[idColumn] = item.Id;
				row[classNameColumn] = item.ClassName;
				row[itemNameColumn] = item.ItemName;
				row[parameterColumn] = item.ItemSignature;
				row[kindColumn] = item.ItemKind.ToString();
				if(item.Location != XRefNode.Locations.Any) {
					row[locationColumn] = item.Location.ToString();
				}
				if(string.IsNullOrEmpty(item.Url) == false) {
					row[urlColumn] = item.Url;
				}
				if(item.Weight > 0) {
					row[weightColumn] = item.Weight;
				}
				if(useTraceStatus == true && item.Trace != TraceStatus.Undefined) {
					row[traceColumn] = item.Trace.ToString();
				}

				t.Rows.Add(row);
				// Marks each row as unchanged right after it is added.
				row.AcceptChanges();
			}
		}

		/// <summary>
		/// No thread name is written when saving standalone.
		/// </summary>
		void SaveComponents(string fileName, bool useTraceStatus) {
			DataTable t = new DataTable();

			try {
				t.TableName = "Components";
				SaveComponents(t, null, useTraceStatus);
				Xls.SaveTable(t, fileName);
			} finally {
				t.Dispose();
			}
		}

		/// <summary>
		/// Links are matched by the Ids of both endpoints, so a row needs SourceId, TargetId and
		/// Trace to have an effect.
		/// </summary>
		void LoadLinksTraceStatus(string fileName) {
			DataTable t = null;

			try {
				t = Xls.LoadTable(fileName, "Links");
				DataColumn traceColumn = GetColumn(t, "Trace");
				DataColumn idColumnA = GetColumn(t, "SourceId");
				DataColumn idColumnB = GetColumn(t, "TargetId");
				if(traceColumn == null ||
					idColumnA == null ||
					idColumnB == null) {
					return;
				}

				Progress.SetRange(t.Rows.Count);
				foreach(DataRow row in t.Rows) {
					TraceStatus status;
					string idA;
					string idB;
					if(FetchTraceStatus(row, idColumnA, idColumnB, traceColumn, out idA, out idB, out status) == true) {
						XRefLink link = _links.Find(idA, idB);
						if(link != null) {
							link.Trace = status;
						}
					}
					Progress.Step();
				}
			} finally {
				if(t != null) {
					t.Dispose();
				}
			}
		}

		/// <summary>
		/// Endpoints are written both by number and by Id; LoadLinksTraceStatus reads the Id
		/// columns back.
		/// </summary>
		protected void SaveLinks(DataTable t, string threadName, bool useTraceStatus) {
			DataColumn UniqueIdColumn = AddColumn(t, "LinkNo", typeof(int));
			DataColumn ParentLinkNoColumn = AddColumn(t, "ParentLinkNo", typeof(int));
			DataColumn threadColumn = AddColumn(t, "Thread");
			DataColumn sourceUniqueIdColumn = AddColumn(t, "SourceComponentNo", typeof(int));
			DataColumn sourceIdColumn = AddColumn(t, "SourceId");
			DataColumn targetUniqueIdColumn = AddColumn(t, "TargetComponentNo", typeof(int));
			DataColumn targetIdColumn = AddColumn(t, "TargetId");
			DataColumn kindColumn = AddColumn(t, "LinkKind");
			DataColumn traceColumn = null;
			if(useTraceStatus == true) {
				traceColumn = AddColumn(t, "Trace");
			}
			DataColumn weightColumn = AddColumn(t, "Weight", typeof(int));
			DataColumn urlColumn = AddColumn(t, "Url");

			foreach(XRefLink item in _links) {
				DataRow row = t.NewRow();
				row[UniqueIdColumn] = item.UniqueId;
				if(item.UniqueIdOfParent > 0) {
					row[ParentLinkNoColumn] = item.UniqueIdOfParent;
				}
				row[threadColumn] = threadName;
				row[sourceUniqueIdColumn] = item.From.UniqueId;
				row[sourceIdColumn] = item.From.Id;
				row[targetUniqueIdColumn] = item.To.UniqueId;
				row[targetIdColumn] = item.To.Id;
				row[kindColumn] = item.LinkKind.ToString();
				if(item.Weight > 0) {
					row[weightColumn] = item.Weight;
				}
				if(string.IsNullOrEmpty(item.Url) == false) {
					row[urlColumn] = item.Url;
				}
				if(useTraceStatus == true && item.Trace != TraceStatus.Undefined) {
					row[traceColumn] = item.Trace.ToString();
				}

				t.Rows.Add(row);
				row.AcceptChanges();
			}
		}

		void SaveLinks(string fileName, bool useTraceStatus) {
			DataTable t = new DataTable();

			try {
				t.TableName = "Links";
				SaveLinks(t, null, useTraceStatus);
				Xls.SaveTable(t, fileName);
			} finally {
				t.Dispose();
			}
		}

		/// <summary>
		/// Both tables are passed the same fileName; the links table is written only when links
		/// exist.
		/// </summary>
		public void Save(string fileName, bool useTraceStatus) {
			SaveComponents(fileName, useTraceStatus);
			if(_links != null) {
				SaveLinks(fileName, useTraceStatus);
			}
		}

		public void LoadTraceStatus(string fileName) {
			LoadComponentsTraceStatus(fileName);
			if(_links != null) {
				LoadLinksTraceStatus(fileName);
			}
		}

		/// <summary>
		/// Throws when links are disabled, because the graph is built from links alone.
		/// </summary>
		public void SaveAsGraph(string fileName, XRefLink.LinkKinds linkKind, GraphDrillDown drillDown) {
			if(_links == null) {
				throw new NotImplementedException();
			}
			Graph graph = new Graph();
			SaveTo(graph, null, linkKind, drillDown);
			graph.SaveTo(fileName);
		}


		//
		// JAVA-specific helper methods.
		//

		static string GetMethodText(XRefNode item) {
			if(string.IsNullOrEmpty(item.ClassName) == true) {
				return item.Id;
			}

			return item.ClassName + "\n" + item.GetId(false);
		}

		static string GetPackageText(XRefNode item) {
			if(string.IsNullOrEmpty(item.ClassName) == true) {
				return "<default>";
			}

			return item.ClassName;
		}

		Graph.NodeDescriptor CreateNode(string context, XRefNode item, GraphDrillDown drillDown) {
			string text;
			switch(item.ItemKind) {
				case XRefNode.ItemKinds.Method:
				case XRefNode.ItemKinds.AbstractMethod:
				text = GetMethodText(item);
				break;

				default:
				text = item.Id;
				break;
			}
			return new Graph.NodeDescriptor(context, text, GetDescription(item), DrillDownUrl(item, drillDown));
		}

		/// <summary>
		/// Packages become helper nodes with no drill-down, so no package file is created from
		/// hierarchy output.
		/// </summary>
		Graph.NodeDescriptor CreateHierarchyNode(string context, XRefNode item, GraphDrillDown drillDown) {
			if(item.ItemKind == XRefNode.ItemKinds.Package) {
				Graph.NodeDescriptor node = CreateNode(context, item, null);
				node.IsHelperNode = true;
				return node;
			}
			return CreateNode(context, item, drillDown);
		}

		/// <summary>
		/// For a class node with UniqueId 7, 3 grouped components and thread "main", this gives
		/// "ClassNo=7\nGroupedMethods=3\nThread=main"; with no grouped components it gives
		/// "ClassNo=7\nThread=main".
		/// </summary>
		string GetDescription(XRefNode item) {
			string kindName = "Component";
			string detailName = "Components";

			switch(item.ItemKind) {
				case XRefNode.ItemKinds.Package:
				kindName = "Package";
				detailName = "Classes";
				break;

				case XRefNode.ItemKinds.Interface:
				case XRefNode.ItemKinds.Class:
				kindName = "Class";
				detailName = "Methods";
				break;

				case XRefNode.ItemKinds.Method:
				case XRefNode.ItemKinds.AbstractMethod:
				kindName = "Method";
				break;
			}

			string threadText;
			if(string.IsNullOrEmpty(item.ThreadName) == true) {
				threadText = "";
			} else {
				threadText = string.Format("\nThread={0}", item.ThreadName);
			}

			if(item.CountOfGroupedComponents > 0) {
				return string.Format("{0}No={2}\nGrouped{1}={3}{4}", kindName, detailName, item.UniqueId, item.CountOfGroupedComponents, threadText);
			} else {
				return string.Format("{0}No={1}{2}", kindName, item.UniqueId, threadText);
			}
		}

		/// <summary>
		/// For a package link with UniqueId 4 grouping 2 links, this gives
		/// "PackageLinkNo=4\nGroupedClassLinks=2".
		/// </summary>
		string GetDescription(XRefLink item) {
			string kindName = "Component";
			string detailName = "Components";

			switch(item.LinkKind) {
				case XRefLink.LinkKinds.PackageToPackageCall:
				kindName = "Package";
				detailName = "Class";
				break;

				case XRefLink.LinkKinds.ClassToClassCall:
				kindName = "Class";
				detailName = "Method";
				break;

				case XRefLink.LinkKinds.MethodToMethodCall:
				kindName = "Method";
				break;
			}

			if(item.CountOfGroupedLinks > 0) {
				return string.Format("{0}LinkNo={2}\nGrouped{1}Links={3}", kindName, detailName, item.UniqueId, item.CountOfGroupedLinks);
			} else {
				return string.Format("{0}LinkNo={1}", kindName, item.UniqueId);
			}
		}

		Graph.EdgeDescriptor CreateEdge(string text, XRefLink item, string url) {
			return new Graph.EdgeDescriptor(text, GetDescription(item), url);
		}

		Graph.EdgeDescriptor CreateEdge(long weight, XRefLink item, string url) {
			return new Graph.EdgeDescriptor(weight, GetDescription(item), url);
		}

		bool IsHierarchyPackage(XRefNode item) {
			return item.ItemKind == XRefNode.ItemKinds.Package;
		}

		bool IsHierarchyClass(XRefNode item) {
			return item.ItemKind == XRefNode.ItemKinds.Class || item.ItemKind == XRefNode.ItemKinds.Interface;
		}

		/// <summary>
		/// Package–package and package–class pairs get an undirected edge with no weight; every
		/// other pair gets a weighted edge.
		/// </summary>
		Graph.EdgeDescriptor CreateHierarchyEdge(long weight, XRefLink item, string url) {
			if((IsHierarchyPackage(item.From) == true && IsHierarchyPackage(item.To) == true) ||
			   (IsHierarchyPackage(item.From) == true && IsHierarchyClass(item.To) == true) ||
			   (IsHierarchyClass(item.From) == true && IsHierarchyPackage(item.To) == true)) {
				Graph.EdgeDescriptor edge = new Graph.EdgeDescriptor(null, GetDescription(item), url);
				edge.Directed = false;
				return edge;
			}
			return new Graph.EdgeDescriptor(weight, GetDescription(item), url);
		}

		/// <summary>
		/// A plain undirected edge that ties a helper node to its members.
		/// </summary>
		Graph.EdgeDescriptor CreateEdge() {
			Graph.EdgeDescriptor edge = new Graph.EdgeDescriptor(null);
			edge.Directed = false;
			return edge;
		}

		/// <summary>
		/// root.Url is set before building. The graph is saved in the finally block, so a partial
		/// graph is still written if building throws. Each link of the given kind with an endpoint
		/// under root is drawn, and that endpoint is tied to the root helper node.
		/// </summary>
		void CreateDrillDown(string fileName, XRefNode root, XRefLink.LinkKinds linkKind, GraphDrillDown drillDown) {
			root.Url = fileName;
			Graph graph = new Graph();
			try {
				Graph.NodeDescriptor rootNode = CreateNode("root", root, null);
				rootNode.IsHelperNode = true;

				foreach(XRefLink link in _links) {
					if(link.LinkKind == linkKind) {
						if(link.From.UniqueIdOfParent == root.UniqueId ||
							link.To.UniqueIdOfParent == root.UniqueId) {
							Graph.NodeDescriptor fromNode = CreateNode(null, link.From, drillDown);
							Graph.NodeDescriptor toNode = CreateNode(null, link.To, drillDown);

							// When both endpoints are children of root, only the source is tied to
							// the root node.
							if(link.From.UniqueIdOfParent == root.UniqueId) {
								graph.Add(rootNode, fromNode, CreateEdge());
							} else if(link.To.UniqueIdOfParent == root.UniqueId) {
								graph.Add(rootNode, toNode, CreateEdge());
							}

							graph.Add(fromNode, toNode, CreateEdge(link.Weight, link, DrillDownUrl(link, drillDown)));
						}
					}
				}
			} finally {
				graph.SaveTo(fileName);
			}

		}

		/// <summary>
		/// Draws the links grouped under root by LinkParentChild. When the two endpoints have
		/// different Ids, each side gets its own helper node, wired source-root to source and
		/// target to target-root.
		/// </summary>
		void CreateDrillDown(string fileName, XRefLink root, XRefLink.LinkKinds linkKind, GraphDrillDown drillDown) {
			root.Url = fileName;
			Graph graph = new Graph();
			try {
				bool oneCluster = root.From.Id != root.To.Id;
				Graph.NodeDescriptor fromRootNode = null;
				Graph.NodeDescriptor toRootNode = null;
				if(oneCluster == true) {
					fromRootNode = CreateNode("root", root.From, null);
					fromRootNode.IsHelperNode = true;

					toRootNode = CreateNode("root", root.To, null);
					toRootNode.IsHelperNode = true;
				}

				foreach(XRefLink link in _links) {
					if(link.LinkKind == linkKind && link.UniqueIdOfParent == root.UniqueId) {
						Graph.NodeDescriptor fromNode = CreateNode(null, link.From, drillDown);
						Graph.NodeDescriptor toNode = CreateNode(null, link.To, drillDown);

						if(oneCluster == true) {
							graph.Add(fromRootNode, fromNode, CreateEdge());
							graph.Add(toNode, toRootNode, CreateEdge());
						}
						graph.Add(fromNode, toNode, CreateEdge(link.Weight, link, DrillDownUrl(link, drillDown)));
					}
				}
			} finally {
				graph.SaveTo(fileName);
			}
		}

		/// <summary>
		/// Draws the method's class as a helper node plus every link of the given kind that starts
		/// or ends at the method.
		/// </summary>
		void CreateNeighbourhoodDrillDown(string fileName, XRefNode root, XRefLink.LinkKinds linkKind, GraphDrillDown drillDown) {
			root.Url = fileName;
			Graph graph = new Graph();
			try {
				//
				// Add root node.
				//
				Graph.NodeDescriptor rootNode = CreateNode(null, Find(root.UniqueIdOfParent), drillDown);
				rootNode.IsHelperNode = true;
				graph.Add(CreateNode(null, root, null), rootNode, CreateEdge());

				//
				// Add outgoing and incoming nodes.
				//
				foreach(XRefLink link in _links) {
					if(link.LinkKind == linkKind) {
						if(link.From.UniqueId == root.UniqueId ||
							link.To.UniqueId == root.UniqueId) {
							// The method itself is drawn without drill-down and its neighbours
							// with it.
							Graph.NodeDescriptor fromNode = CreateNode(null, link.From, link.From.UniqueId == root.UniqueId ? null : drillDown);
							Graph.NodeDescriptor toNode = CreateNode(null, link.To, link.To.UniqueId == root.UniqueId ? null : drillDown);

							graph.Add(fromNode, toNode, CreateEdge(link.Weight, link, DrillDownUrl(link, drillDown)));
						}
					}
				}
			} finally {
				graph.SaveTo(fileName);
			}
		}

		/// <summary>
		/// Empty or "Any" thread names give no prefix; thread "main" with package id 12 gives
		/// "main-package-12".
		/// </summary>
		string GetThreadFileBase(XRefNode node) {
			if(string.IsNullOrEmpty(node.ThreadName) == true ||
				node.ThreadName == "Any") {
				return "";
			}
			return node.ThreadName + "-";
		}

		/// <summary>
		/// Chooses the file name from the node kind and, when GraphDrillDown.CreateFile returns
		/// true, builds the drill-down file. Building calls CreateNode with drillDown again, so the
		/// chain runs package → class → method.
		/// </summary>
		string DrillDownUrl(XRefNode node, GraphDrillDown drillDown) {
			string fileNameBase = null;

			switch(node.ItemKind) {
				case XRefNode.ItemKinds.Package:
				fileNameBase= GetThreadFileBase(node) + string.Format("package-{0}", node.UniqueId);
				// When CreateFile returns false, the name it leaves is returned without building
				// anything.
				if(GraphDrillDown.CreateFile(drillDown, ref fileNameBase) == false) {
					return fileNameBase;
				}
				CreateDrillDown(fileNameBase, node, XRefLink.LinkKinds.ClassToClassCall, drillDown);
				break;

				case XRefNode.ItemKinds.Interface:
				case XRefNode.ItemKinds.Class:
				fileNameBase= GetThreadFileBase(node) + string.Format("class-{0}", node.UniqueId);
				if(GraphDrillDown.CreateFile(drillDown, ref fileNameBase) == false) {
					return fileNameBase;
				}
				CreateDrillDown(fileNameBase, node, XRefLink.LinkKinds.MethodToMethodCall, drillDown);
				break;

				case XRefNode.ItemKinds.Method:
				case XRefNode.ItemKinds.AbstractMethod:
				fileNameBase= GetThreadFileBase(node) + string.Format("method-{0}", node.UniqueId);
				if(GraphDrillDown.CreateFile(drillDown, ref fileNameBase) == false) {
					return fileNameBase;
				}
				CreateNeighbourhoodDrillDown(fileNameBase, node, XRefLink.LinkKinds.MethodToMethodCall, drillDown);
				break;

				// Other kinds, including Contains targets, get no drill-down.
				default:
				return null;
			}
			return fileNameBase;
		}
		/// <summary>
		/// Only package and class links have drill-downs; a package link opens its class links, and
		/// a class link opens its method links.
		/// </summary>
		string DrillDownUrl(XRefLink link, GraphDrillDown drillDown) {
			string fileNameBase = null;

			switch(link.LinkKind) {
				case XRefLink.LinkKinds.PackageToPackageCall:
				fileNameBase = GetThreadFileBase(link.From) + string.Format("packagelink-{0}", link.UniqueId);
				if(GraphDrillDown.CreateFile(drillDown, ref fileNameBase) == false) {
					return fileNameBase;
				}
				CreateDrillDown(fileNameBase, link, XRefLink.LinkKinds.ClassToClassCall, drillDown);
				break;

				case XRefLink.LinkKinds.ClassToClassCall:
				fileNameBase = GetThreadFileBase(link.From) + string.Format("classlink-{0}", link.UniqueId);
				if(GraphDrillDown.CreateFile(drillDown, ref fileNameBase) == false) {
					return fileNameBase;
				}
				CreateDrillDown(fileNameBase, link, XRefLink.LinkKinds.MethodToMethodCall, drillDown);
				break;

				default:
				return null;
			}
			return fileNameBase;
		}

		/// <summary>
		/// A zero weight gives an edge with no weight value; any other weight is passed on.
		/// </summary>
		void GenericSaveTo(Graph graph, string context, XRefLink.LinkKinds linkKind, GraphDrillDown drillDown) {
			foreach(XRefLink link in _links) {
				if(link.LinkKind == linkKind) {
					//
					// Save link.
					//
					if(link.Weight == 0) {
						graph.Add(
							CreateNode(context, link.From, drillDown),
							CreateNode(context, link.To, drillDown),
							CreateEdge(null, link, DrillDownUrl(link, drillDown)));
					} else {
						graph.Add(
							CreateNode(context, link.From, drillDown),
							CreateNode(context, link.To, drillDown),
							CreateEdge(link.Weight, link, DrillDownUrl(link, drillDown)));
					}
				}
			}
		}

		/// <summary>
		/// Each Contains link is added child first, then parent, with a fixed weight of 1.
		/// </summary>
		void SaveHierarchy(Graph graph, string context, XRefLink.LinkKinds linkKind, GraphDrillDown drillDown) {
			foreach(XRefLink link in _links) {
				if(link.LinkKind == linkKind) {
					//
					// Save link.
					//
					graph.Add(
						CreateHierarchyNode(context, link.To, drillDown),
						CreateHierarchyNode(context, link.From, drillDown),
						CreateHierarchyEdge(1, link, DrillDownUrl(link, drillDown))
					);
				}
			}
		}

		/// <summary>
		/// The three call kinds share one renderer, Contains uses the hierarchy renderer, and any
		/// other kind throws.
		/// </summary>
		public void SaveTo(Graph graph, string context, XRefLink.LinkKinds linkKind, GraphDrillDown drillDown) {
			switch(linkKind) {
				case XRefLink.LinkKinds.ClassToClassCall:
				case XRefLink.LinkKinds.MethodToMethodCall:
				case XRefLink.LinkKinds.PackageToPackageCall:
				GenericSaveTo(graph, context, linkKind, drillDown);
				break;

				case XRefLink.LinkKinds.Contains:
				SaveHierarchy(graph, context, linkKind, drillDown);
				break;

				default:
				throw new NotImplementedException();
			}
		}
	}
}

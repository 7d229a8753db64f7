using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Mono.Cecil;

namespace C1.Silverlight.XapOptimizer.Analysis
{
	/// <summary>
	/// This class encapsulates all analysis data.
	/// </summary>
	public class DependencyAnalysisContext
	{
		private Dictionary<string, List<XamlDependencyNode>> _xamlDependencyNodesByKey = new Dictionary<string, List<XamlDependencyNode>>();
		/// <summary>
		/// Keys are compared by name, namespace and assembly name rather than by reference, so a
		/// TypeReference and its TypeDefinition from different modules land on the same node.
		/// </summary>
		private Dictionary<TypeReference, TypeDependencyNode> _typeDependencyNodes = new Dictionary<TypeReference, TypeDependencyNode>(new TypeComparer());

		/// <summary>
		/// Initializes a new instance of the <see cref="DependencyAnalysisContext"/> class.
		/// </summary>
		public DependencyAnalysisContext()
		{
			ReflectionSources = new List<MethodDefinition>();
			XamlDependencyNodes = new List<XamlDependencyNode>();
			OptimizableAssemblies = new List<AssemblyDefinition>();
			NonOptimizableAssemblies = new List<AssemblyDefinition>();
		}

		/// <summary>
		/// Gets a collection of <see cref="XamlDependencyNode"/> objects.
		/// </summary>
		public IEnumerable<XamlDependencyNode> XamlDependencyNodes { get; private set; }

		/// <summary>
		/// Gets a collection of <see cref="MethodDefinition"/> objects.
		/// </summary>
		public IList<MethodDefinition> ReflectionSources { get; private set; }

		/// <summary>
		/// Gets a collection of <see cref="TypeDependencyNode"/> objects.
		/// </summary>
		public IEnumerable<TypeDependencyNode> TypeDependencyNodes
		{
			get
			{
				return _typeDependencyNodes.Values;
			}
		}

		/// <summary>
		/// Gets a collection of <see cref="Mono.Cecil.AssemblyDefinition"/> that is optimized.
		/// </summary>
		public IList<AssemblyDefinition> OptimizableAssemblies { get; private set; }

		/// <summary>
		/// Gets a collection of <see cref="Mono.Cecil.AssemblyDefinition"/> that is not optimized.
		/// </summary>
		public IList<AssemblyDefinition> NonOptimizableAssemblies { get; private set; }

		/// <summary>
		/// Adds specified <see cref="XamlDependencyNode"/>.
		/// </summary>
		/// <param name="node">A <see cref="XamlDependencyNode"/> object.</param>
		public void Add(XamlDependencyNode node)
		{
			((List<XamlDependencyNode>)XamlDependencyNodes).Add(node);
			// Nodes without a key are still kept in XamlDependencyNodes but can never be found
			// through GetByKey.
			if (node.Key != null)
			{
				List<XamlDependencyNode> list;
				// Several nodes may share a key, so each key maps to a list and duplicates are all
				// kept.
				if (!_xamlDependencyNodesByKey.TryGetValue(node.Key, out list))
				{
					list = new List<XamlDependencyNode>();
					_xamlDependencyNodesByKey[node.Key] = list;
				}
				list.Add(node);
			}
		}

		/// <summary>
		/// Gets <see cref="XamlDependencyNode"/> objects for specified key.
		/// </summary>
		/// <param name="key">Key to find.</param>
		/// <returns>A collection of <see cref="XamlDependencyNode"/> objects.</returns>
		public IEnumerable<XamlDependencyNode> GetByKey(string key)
		{
			List<XamlDependencyNode> list;
			// An unknown key yields an empty sequence, never null, so callers can enumerate the
			// result directly.
			if (_xamlDependencyNodesByKey.TryGetValue(key, out list))
			{
				return list;
			}
			return Enumerable.Empty<XamlDependencyNode>();
		}

		/// <summary>
		/// Creates a <see cref="TypeDependencyNode"/> for specified <see cref="TypeDefinition"/>.
		/// </summary>
		/// <param name="type">A <see cref="TypeDefinition"/> object to create node for.</param>
		public void Create(TypeDefinition type)
		{
			// Nested types are folded into their outermost declaring type, so one node stands for
			// a type and everything nested in it.
			while (type.IsNested)
				type = type.DeclaringType;

			// Calling Create twice for the same type, or for two types nested in the same outer
			// type, keeps the first node.
			if (_typeDependencyNodes.ContainsKey(type))
				return;

			_typeDependencyNodes.Add(type, new TypeDependencyNode(type));
		}

		/// <summary>
		/// Gets a <see cref="TypeDependencyNode"/> object for specified <see cref="TypeReference"/>.
		/// </summary>
		/// <param name="type">A <see cref="TypeReference"/> object to find.</param>
		/// <returns><see cref="TypeDependencyNode"/> object.</returns>
		public TypeDependencyNode Get(TypeReference type)
		{
			// Get walks up to the outermost type the same way Create does; without this, lookups
			// for nested types would always miss.
			while (type.IsNested)
				type = type.DeclaringType;

			TypeDependencyNode node;
			if (_typeDependencyNodes.TryGetValue(type, out node))
			{
				return node;
			}
			// Returns null when no node was created for the type, so callers must check before
			// linking.
			return null;
		}
	}

	/// <summary>
	/// Class to compare for dictionary.
	/// </summary>
	public class TypeComparer : IEqualityComparer<TypeReference>
	{
		/// <summary>
		/// Determines whether the specified objects are equal.
		/// </summary>
		/// <param name="x">First object to compare.</param>
		/// <param name="y">Second object to compare.</param>
		/// <returns>
		///   <c>true</c> if the specified objects are equal; otherwise, <c>false</c>.
		/// </returns>
		public bool Equals(TypeReference x, TypeReference y)
		{
			// Only name, namespace and assembly take part; generic arguments and declaring type
			// are not compared, which holds because nested types are folded to their outer type
			// before lookup.
			if (x.Name != y.Name)
				return false;
			if (x.Namespace != y.Namespace)
				return false;
			if (AssemblyName(x) != AssemblyName(y))
				return false;

			return true;
		}

		/// <summary>
		/// Returns a hash code for this <see cref="TypeReference"/>.
		/// </summary>
		/// <param name="obj">A <see cref="TypeReference"/>.</param>
		/// <returns>
		/// A hash code for this instance that is suitable for use in hashing algorithms and data structures such as a hash table.
		/// </returns>
		public int GetHashCode(TypeReference obj)
		{
			// Uses the same three parts as Equals, so types that compare equal always get the same
			// hash.
			return obj.Name.GetHashCode() ^ obj.Namespace.GetHashCode() ^ AssemblyName(obj).GetHashCode();
		}

		private static string AssemblyName(TypeReference obj)
		{
			// The scope name may carry a file extension; trimming ".exe" or ".dll" lets a
			// reference to "Foo.dll" match the assembly "Foo".
			string name = obj.Scope.Name;
			if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
			{
				name = name.Substring(0, name.Length - 4);
			}
			return name;
		}
	}

	/// <summary>
	/// A base class of dependency nodes.
	/// </summary>
	public abstract class DependencyNode
	{
		/// <summary>
		/// Sets make Link idempotent: linking the same pair twice leaves one edge each way.
		/// </summary>
		private HashSet<DependencyNode> childNodes = new HashSet<DependencyNode>();
		private HashSet<DependencyNode> parentNodes = new HashSet<DependencyNode>();

		/// <summary>
		/// Gets a collection of <see cref="DependencyNode"/> objects.
		/// </summary>
		public IEnumerable<DependencyNode> ChildNodes
		{
			get
			{
				return childNodes;
			}
		}

		/// <summary>
		/// Creates a link from parent to child.
		/// </summary>
		/// <param name="parent">Parent dependency node.</param>
		/// <param name="child">Child dependency node.</param>
		public static void Link(DependencyNode parent, DependencyNode child)
		{
			// A null end is ignored rather than thrown on, so results of Get can be passed
			// straight in.
			if (parent == null)
				return;
			if (child == null)
				return;

			// Both directions are recorded so the graph can be walked from parent to child and
			// back.
			parent.childNodes.Add(child);
			child.parentNodes.Add(parent);
		}

		/// <summary>
		/// Gets or sets a value that indicates whether this node should remain or not.
		/// The initial value is <see langword="false"/>.
		/// When set <see langword="true"/>, this node will included to XAP even if not used by application.
		/// </summary>
		public bool RemainOnOptimization
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Reports progress for optimization or analysis.
	/// </summary>
	public class ProgressHelper
	{
		private int basePct;
		/// <summary>
		/// Represents the method that will handle the ProgressChanged event of an backgroud operation.
		/// </summary>
		public event ProgressChangedEventHandler ProgressChanged;

		/// <summary>
		/// Initializes a new instance of the <see cref="ProgressHelper"/> class for progress of 100%.
		/// </summary>
		public ProgressHelper()
		{
			basePct = 100;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ProgressHelper"/> class.
		/// </summary>
		/// <param name="basePercentage">Represents the progress to report for <see cref="ReportProgress"/> 100%.</param>
		public ProgressHelper(int basePercentage)
		{
			basePct = basePercentage;
		}

		/// <summary>
		/// Raise <see cref="ProgressChanged"/> event with ratio of specified percentage and base percentage.
		/// </summary>
		/// <param name="percentage">The percentage of completed so far.</param>
		public void ReportProgress(int percentage)
		{
			// Scales the step's percentage into its share of the total; with basePct 40,
			// percentage 50 reports 40 * 50 / 100 = 20. Integer division truncates.
			var pct = this.basePct * percentage / 100;
			// No event is raised when there are no subscribers.
			if (ProgressChanged != null)
			{
				ProgressChanged(this, new ProgressChangedEventArgs(pct, null));
			}
		}
	}
}

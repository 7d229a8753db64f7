using System.Xml.Linq;
using Mono.Cecil;

namespace C1.Silverlight.XapOptimizer.Analysis
{
	/// <summary>
	/// Represents a top-level element of a XAML resource, such as a style or a template.
	/// </summary>
	public class XamlDependencyNode : DependencyNode
	{
		/// <summary>
		/// Initializes a new instance of <see cref="XamlDependencyNode"/> for an element of a XAML resource.
		/// </summary>
		/// <param name="analyzer">The analyzer of the resource, used to look up the target type.</param>
		/// <param name="element">The XAML element.</param>
		/// <param name="assembly">The assembly holding the resource.</param>
		/// <param name="resourceName">The name of the resource holding the element.</param>
		public XamlDependencyNode(XamlAnalyzer analyzer, XElement element, AssemblyDefinition assembly, string resourceName)
		{
			Element = element;
			Assembly = assembly;
			ResourceName = resourceName;
			var key = element.Attribute(XNamespace.Get("http://schemas.microsoft.com/winfx/2006/xaml") + "Key");
			Key = key == null ? null : key.Value;
			// A keyless style or template applies to the type named in TargetType.
			var targetType = element.Attribute("TargetType");
			if (targetType != null)
			{
				TargetType = analyzer.GetReferencedTypeIdentifierFromAttribute(targetType);
			}
		}

		/// <summary>
		/// Gets the XAML element of this node.
		/// </summary>
		public XElement Element { get; private set; }

		/// <summary>
		/// Gets the assembly holding the resource of this node.
		/// </summary>
		public AssemblyDefinition Assembly { get; private set; }

		/// <summary>
		/// Gets the name of the resource holding this node.
		/// </summary>
		public string ResourceName { get; private set; }

		/// <summary>
		/// Gets the x:Key of the element, or null when it has none.
		/// </summary>
		public string Key { get; private set; }

		/// <summary>
		/// Gets the type named by the element's TargetType, or null.
		/// </summary>
		public TypeDefinition TargetType { get; private set; }

		/// <summary>
		/// Returns the element name with its key or, for a keyless element, its target type.
		/// </summary>
		public override string ToString()
		{
			if (Key != null)
				return string.Format("{0} [{1}]", Element.Name.LocalName, Key);
			if (TargetType != null)
				return string.Format("{0} [{1}]", Element.Name.LocalName, TargetType.FullName);
			return Element.Name.LocalName;
		}
	}
}

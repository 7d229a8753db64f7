namespace C1.Silverlight.XapOptimizer.Analysis
{
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;
    using Mono.Cecil;
    using System;
    using System.Linq;

    /// <summary>
    /// This class implements the functionality to analyze the nodes within a Xaml document.
    /// </summary>
    public class XamlAnalyzer
    {
        private XElement xaml;
        private AssemblyDefinition assembly;
        private string resourceName;
        private ProgressHelper progress;
        private IEnumerable<AssemblyDefinition> assemblies;

        private Dictionary<string, List<Item>> uriNamespaces = new Dictionary<string, List<Item>>();

        public struct Item
        {
            public AssemblyDefinition Assembly;
            public string ClrNamespace;
        }

        /// <summary>
        /// Creates a new instance of the <see cref="XamlAnalyzer"/> class.
        /// </summary>
        /// <param name="xaml">The Xaml element that this instance will work with.</param>
        /// <param name="assembly">The assembly that this instance will work with.</param>
        /// <param name="assemblies">The assemblies to work with.</param>
        /// <param name="resourceName">The name of the resource that contains the specified <paramref name="xaml"/> element.</param>
        /// <param name="progress">The progress.</param>
        public XamlAnalyzer(XElement xaml, AssemblyDefinition assembly, string resourceName, IEnumerable<AssemblyDefinition> assemblies, ProgressHelper progress)
        {
            this.xaml = xaml;
            this.assembly = assembly;
            this.resourceName = resourceName;
            this.assemblies = assemblies;
            this.progress = progress;

            #region fill uriNamespaces from assemblies
            // Builds the URI-to-namespace map once per analyzer from XmlnsDefinitionAttribute,
            // whose first argument is the XML namespace URI and second the CLR namespace.
            foreach (var definingAssembly in assemblies)
            {
                for (int i = 0; i < definingAssembly.CustomAttributes.Count; i++)
                {
                    var ca = definingAssembly.CustomAttributes[i];
                    if (ca.Constructor.DeclaringType.FullName == "System.Windows.Markup.XmlnsDefinitionAttribute")
                    {
                        var uri = (string)ca.ConstructorArguments[0].Value;
                        Item item;
                        item.ClrNamespace = (string)ca.ConstructorArguments[1].Value;
                        item.Assembly = definingAssembly;
                        List<Item> items;
                        if (!uriNamespaces.TryGetValue(uri, out items))
                        {
                            items = new List<Item>();
                            uriNamespaces[uri] = items;
                        }
                        items.Add(item);
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Matches the "clr-namespace:Ns;assembly=Asm" form of an XML namespace; the assembly part
        /// is optional and, when absent, the type is looked up in the analyzer's own assembly.
        /// </summary>
        private static Regex clrNamespaceRegex = new Regex(@"clr-namespace\s*:\s*(?<namespace>[\w\.]+)\s*(;\s*assembly\s*=\s*(?<assembly>[\w\.]+)\s*)?");

        /// <summary>
        /// Returns the <see cref="TypeDefinition"/> object associated with the specified identifier.
        /// </summary>
        /// <param name="name">This parameter cannot be <c>null</c>.</param>
        /// <returns><c>Null</c> when the type definition doesn't correspond to the specified name.</returns>
        public TypeDefinition FindType(XName name)
        {
            var match = clrNamespaceRegex.Match(name.NamespaceName);
            if (match.Success)
            {
                AssemblyDefinition asm;
                var assemblyName = match.Groups["assembly"];
                if (assemblyName.Success)
                {
                    // An assembly named in the mapping but not among the given assemblies
                    // yields null instead of a search elsewhere.
                    asm = assemblies.Where(x => x.Name.Name == assemblyName.Value).FirstOrDefault();
                    if (asm == null)
                    {
                        return null;
                    }
                }
                else
                {
                    asm = this.assembly;
                }
                return asm.MainModule.GetType(match.Groups["namespace"].Value + "." + name.LocalName);
            }
            else
            {
                List<Item> items;
                // Namespaces that are not clr-namespace mappings are resolved through
                // XmlnsDefinitionAttribute entries; one URI may map to several CLR namespaces
                // across assemblies, and the first that defines the type wins.
                if (uriNamespaces.TryGetValue(name.NamespaceName, out items))
                {
                    foreach (var item in items)
                    {
                        var type = item.Assembly.MainModule.GetType(item.ClrNamespace + "." + name.LocalName);
                        if (type != null)
                        {
                            return type;
                        }
                    }
                }
                return null;
            }

        }

        /// <summary>
        /// Returns a sequence containing all type references within the specified Xaml element.
        /// This sequence also includes all referenced types of sub objects as well as property values of the specified Xaml element.
        /// </summary>
        /// <returns>The enumerable is never <c>null</c>.</returns>
        public IEnumerable<TypeReference> GetReferencedTypes()
        {
            // The x:Class attribute names the code-behind type of the markup, which lives in the
            // analyzer's own assembly.
            var classAttribute = xaml.Attribute(XNamespace.Get("http://schemas.microsoft.com/winfx/2006/xaml") + "Class");
            if (classAttribute != null)
            {
                var classType = assembly.MainModule.GetType(classAttribute.Value);
                if (classType != null)
                {
                    yield return classType;
                }
            }

            foreach (XElement element in xaml.DescendantsAndSelf())
            {
                var type = FindType(element.Name);
                if (type != null)
                {
                    yield return type;
                }

                foreach (var attribute in element.Attributes())
                {
                    var attributeType = GetReferencedTypeIdentifierFromAttribute(attribute);
                    if (attributeType != null)
                    {
                        yield return attributeType;
                    }
                    var attachedType = GetReferencedAttachedPropertyType(attribute);
                    if (attachedType != null)
                    {
                        yield return attachedType;
                    }
                }
            }
        }

        /// <summary>
        /// Guess the referenced type from the specified <paramref name="attribute"/>.
        /// </summary>
        /// <param name="attribute">The attribute that will be checked.</param>
        /// <returns><c>Null</c> if the type reference couldn't be recognized.</returns>
        public TypeDefinition GetReferencedTypeIdentifierFromAttribute(XAttribute attribute)
        {
            string value = attribute.Value;
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            // Treats each "prefix:Name" inside an attribute value as a possible type name, such as
            // in a TargetType or x:Type value, and reports the first that names a type; a prefix
            // that is not declared in scope names none.
            foreach (Match match in Regex.Matches(value, @"(?<prefix>[a-zA-Z0-9]+):(?<value>[a-zA-Z0-9_\-\.]+)"))
            {
                var prefix = attribute.Parent.GetNamespaceOfPrefix(match.Groups["prefix"].Value);
                if (prefix != null)
                {
                    var type = FindType(prefix + match.Groups["value"].Value);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }
            return null;
        }

        public TypeDefinition GetReferencedAttachedPropertyType(XAttribute attribute)
        {
            var setterAttachedPropType = GetSetterReferencedAttachedPropertyType(attribute);
            if (setterAttachedPropType != null)
            {
                return setterAttachedPropType;
            }
            // An attribute named "Owner.Property" is an attached property, and the part before the
            // first dot is the owning type. A dot at position 0 or no dot yields null.
            string attributeName = attribute.Name.LocalName;
            int dot = attributeName.IndexOf('.');
            if (dot < 1)
            {
                return null;
            }
            string ownerTypeName = attributeName.Substring(0, dot);
            return FindType(attribute.Name.Namespace + ownerTypeName);
        }

        public TypeDefinition GetSetterReferencedAttachedPropertyType(XAttribute attribute)
        {
            if (attribute == null)
            {
                return null;
            }
            // A Setter's Property value can name an attached property as "prefix:Owner.Property";
            // the owner type is taken from before the dot. The element and attribute names are
            // compared case-insensitively.
            if (attribute.Parent.Name.LocalName.ToLower() != "setter")
            {
                return null;
            }
            if (attribute.Name.LocalName.ToLower() != "property")
            {
                return null;
            }
            if (string.IsNullOrEmpty(attribute.Value))
            {
                return null;
            }
            var split = attribute.Value.Split(':');
            // Values with no prefix or with more than one colon are not treated as attached
            // properties.
            if (split.Length == 2)
            {
                var prefix = attribute.Parent.GetNamespaceOfPrefix(split[0]);
                if (prefix == null)
                {
                    return null;
                }
                else
                {
                    int dot = split[1].IndexOf('.');
                    if (dot < 1)
                    {
                        return null;
                    }
                    return FindType(prefix + split[1].Substring(0, dot));
                }
            }
            return null;
        }

        /// <summary>
        /// Property-element syntax such as &lt;Grid.RowDefinitions&gt; is handled the same way as
        /// attached-property attributes, using the element's own namespace.
        /// </summary>
        public TypeDefinition GetReferencedAttachedPropertyType(XElement element)
        {
            string elementName = element.Name.LocalName;
            int dot = elementName.IndexOf('.');
            if (dot < 1)
            {
                return null;
            }
            string ownerTypeName = elementName.Substring(0, dot);
            return FindType(element.Name.Namespace + ownerTypeName);
        }

        /// <summary>
        /// Creates a new <see cref="XamlDependencyNode"/> object for every single xaml element within the current xaml element.
        /// </summary>
        /// <param name="context">Dependency analysis context where the nodes should be added.</param>
        public void CreateNodes(DependencyAnalysisContext context)
        {
            // Only direct children become nodes, so each top-level resource or element of the
            // document is trimmed as a unit.
            foreach (var element in xaml.Elements())
            {
                XamlDependencyNode node = new XamlDependencyNode(this, element, assembly, resourceName);
                context.Add(node);
            }
        }

        /// <summary>
        /// Sets up the dependency hierarchy of all xaml nodes.
        /// </summary>
        /// <param name="context">
        /// The dependency analysis context that keeps track of the specified set of 
        /// types and their dependencies across all analyzers.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// The <paramref name="context"/> parameter is <c>null</c>.
        /// </exception>
        public void AddChildNodes(DependencyAnalysisContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            this.progress.ReportProgress(0);
            this.progress.ReportProgress(25);
            var progress = new ProgressHelper(75);
            progress.ProgressChanged += (sender, args) =>
            {
                this.progress.ReportProgress(25 + args.ProgressPercentage);
            };
            int counter = 1;
            foreach (var node in context.XamlDependencyNodes.Where(x => x.Assembly == this.assembly).Where(x => x.ResourceName == resourceName))
            {
                var element = node.Element;
                // A node without a key is linked from its target type, so the implicit style or
                // template is kept whenever that type is kept.
                if (node.Key == null)
                {
                    if (node.TargetType != null)
                    {
                        DependencyNode.Link(context.Get(node.TargetType), node);
                    }
                }
                // Everything inside the node, the node's own element included, contributes
                // dependencies to that one node.
                foreach (var descendant in element.DescendantsAndSelf())
                {
                    var type = FindType(descendant.Name);
                    if (type != null)
                    {
                        DependencyNode.Link(node, context.Get(type));
                    }
                    foreach (var attribute in descendant.Attributes())
                    {
                        // Each StaticResource key used in an attribute links to every node
                        // registered under that key, as a key can appear in several resources.
                        var matches = Regex.Matches(attribute.Value, @"{\s*StaticResource\s+([^}\s]*)");
                        foreach (Match m in matches)
                        {
                            foreach (var target in context.GetByKey(m.Groups[1].Value))
                            {
                                DependencyNode.Link(node, target);
                            }
                        }
                    }
                    AnalyzeAttachedPropertiesDependencies(context, node, descendant);
                }
                progress.ReportProgress(100 * counter++ / xaml.Elements().Count());
            }
            this.progress.ReportProgress(100);
        }

        private void AnalyzeAttachedPropertiesDependencies(DependencyAnalysisContext context, DependencyNode currentNode, XElement currentElement)
        {
            foreach (var attribute in currentElement.Attributes())
            {
                var attachedPropType = GetReferencedAttachedPropertyType(attribute);
                if (attachedPropType != null)
                {
                    DependencyNode.Link(currentNode, context.Get(attachedPropType));
                }
            }

            foreach (var element in currentElement.Elements())
            {
                var attachedPropType = GetReferencedAttachedPropertyType(element);
                if (attachedPropType != null)
                {
                    DependencyNode.Link(currentNode, context.Get(attachedPropType));
                }
            }
        }
    }
}

using C1.Silverlight.XapOptimizer.Analysis;

namespace C1.Silverlight.XapOptimizer.UI
{
    /// <summary>
    /// A pin of the pruning tree, named so that it is saved with the project and matched again
    /// after the next analysis. Pins are equal when they are of one kind with the same names.
    /// </summary>
    public abstract class PinnedNode
    {
        public string Assembly { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Returns whether the pin keeps the node.
        /// </summary>
        public abstract bool Covers(DependencyNode node);

        public override bool Equals(object obj)
        {
            var other = obj as PinnedNode;
            return other != null && other.GetType() == GetType() && other.Assembly == Assembly && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return (Assembly ?? string.Empty).GetHashCode() ^ (Name ?? string.Empty).GetHashCode();
        }

        /// <summary>
        /// Creates a pin from its saved form: the name of its kind, its assembly and its name.
        /// </summary>
        internal static PinnedNode Create(string kind, string assembly, string name)
        {
            PinnedNode node;
            switch (kind)
            {
                case "AssemblyPinnedNode": node = new AssemblyPinnedNode(); break;
                case "NamespacePinnedNode": node = new NamespacePinnedNode(); break;
                case "ResourcePinnedNode": node = new ResourcePinnedNode(); break;
                default: node = new DependencyPinnedNode(); break;
            }
            node.Assembly = assembly;
            node.Name = name;
            return node;
        }

        protected static string AssemblyOf(DependencyNode node)
        {
            var type = node as TypeDependencyNode;
            return type != null ? type.Type.Module.Assembly.Name.Name : ((XamlDependencyNode)node).Assembly.Name.Name;
        }
    }

    /// <summary>
    /// Pins every node of an assembly, named by Name.
    /// </summary>
    public class AssemblyPinnedNode : PinnedNode
    {
        public override bool Covers(DependencyNode node)
        {
            return AssemblyOf(node) == Name;
        }
    }

    /// <summary>
    /// Pins the types of a namespace of an assembly.
    /// </summary>
    public class NamespacePinnedNode : PinnedNode
    {
        public override bool Covers(DependencyNode node)
        {
            var type = node as TypeDependencyNode;
            return type != null && AssemblyOf(node) == Assembly && type.Type.Namespace == Name;
        }
    }

    /// <summary>
    /// Pins the XAML nodes of a resource of an assembly.
    /// </summary>
    public class ResourcePinnedNode : PinnedNode
    {
        public override bool Covers(DependencyNode node)
        {
            var xaml = node as XamlDependencyNode;
            return xaml != null && AssemblyOf(node) == Assembly && xaml.ResourceName == Name;
        }
    }

    /// <summary>
    /// Pins one type or XAML node, named by its type's full name, or by its resource and element.
    /// </summary>
    public class DependencyPinnedNode : PinnedNode
    {
        private DependencyNode node;

        public DependencyNode Node
        {
            get { return node; }
            set
            {
                node = value;
                Assembly = AssemblyOf(value);
                var type = value as TypeDependencyNode;
                Name = type != null ? type.Type.FullName : ((XamlDependencyNode)value).ResourceName + "|" + value;
            }
        }

        public override bool Covers(DependencyNode node)
        {
            return Equals(new DependencyPinnedNode { Node = node });
        }
    }
}

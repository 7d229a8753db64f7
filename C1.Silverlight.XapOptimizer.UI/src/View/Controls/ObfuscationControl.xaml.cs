using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using C1.Silverlight.XapOptimizer.UI.ViewModel;
using Mono.Cecil;

namespace C1.Silverlight.XapOptimizer.UI.View.Controls
{
    /// <summary>
    /// The Obfuscation tab: assemblies, namespaces, classes and methods whose names to obfuscate.
    /// </summary>
    public partial class ObfuscationControl : UserControl
    {
        /// <summary>
        /// Holds the root assembly nodes. It is null until Initialize runs, and the search handler
        /// checks for that.
        /// </summary>
        private List<ObfuscationNodeViewModel> nodes;

        public ObfuscationControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds the tree from the project's package and checks what its obfuscation context names.
        /// </summary>
        public void Initialize()
        {
            var obfuscation = XapOptimizerProject.Current.ObfuscationContext;
            // A flat list of only the class and method nodes. Assembly and namespace nodes are
            // never matched against the saved lists and get no handler.
            var allNodes = new List<ObfuscationNodeViewModel>();
            nodes = new List<ObfuscationNodeViewModel>();
            foreach (var assembly in XapOptimizerProject.Current.Optimizer.GetObfuscableAssemblies())
            {
                var assemblyNode = new ObfuscationNodeViewModel(assembly);
                // Cecil's module Types lists only top-level types, so nested types get no node.
                // "<Module>" is left out, and namespaces are sorted by name.
                foreach (var ns in assembly.MainModule.Types.Where(t => t.Name != "<Module>").GroupBy(t => t.Namespace).OrderBy(g => g.Key))
                {
                    var namespaceNode = new ObfuscationNodeViewModel(ObfuscationNodeViewModelType.Namespace, ns.Key) { ParentNode = assemblyNode };
                    assemblyNode.ChildNodes.Add(namespaceNode);
                    foreach (var type in ns.OrderBy(t => t.Name))
                    {
                        var classNode = new ObfuscationNodeViewModel(type) { ParentNode = namespaceNode, FullName = ObfuscationContext.GetKey(assembly, type) };
                        namespaceNode.ChildNodes.Add(classNode);
                        allNodes.Add(classNode);
                        // Constructors are left out of the tree.
                        foreach (var method in type.Methods.Where(m => !m.IsConstructor))
                        {
                            var methodNode = new ObfuscationNodeViewModel(method) { ParentNode = classNode, FullName = ObfuscationContext.GetKey(assembly, method) };
                            classNode.ChildNodes.Add(methodNode);
                            allNodes.Add(methodNode);
                        }
                    }
                }
                nodes.Add(assemblyNode);
            }

            // Restored before the handlers below, so restoring marks no change.
            foreach (var node in allNodes.Where(n => obfuscation.Types.Contains(n.FullName) || obfuscation.Methods.Contains(n.FullName)))
                node.IsChecked = true;
            // Subscribed only after the restore above, so restoring neither edits the lists nor
            // sets IsSavePending.
            foreach (var node in allNodes)
                node.PropertyChanged += Node_PropertyChanged;

            checkEnableObfuscation.IsChecked = obfuscation.EnableObfuscation;
            // If the box held text, clearing it raises TextChanged and filters with "", which
            // every name contains, so all nodes show again. If the box was already empty, no event
            // fires.
            SearchTextBox.Text = string.Empty;
            obfuscationTree.ItemsSource = nodes;
        }

        /// <summary>
        /// Keeps the obfuscation context in step with the checks: a class is listed while it is
        /// checked whole, a method while it is checked.
        /// </summary>
        private void Node_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "IsChecked")
                return;
            var node = (ObfuscationNodeViewModel)sender;
            var obfuscation = XapOptimizerProject.Current.ObfuscationContext;
            // Only class and method nodes have this handler, so anything that is not a method is a
            // class.
            var list = node.ObfuscationNodeViewModelType == ObfuscationNodeViewModelType.Method ? obfuscation.Methods : obfuscation.Types;
            // Removing first means the list never holds a key twice. Any state other than true,
            // such as a class with only some of its methods checked, just removes the key.
            list.Remove(node.FullName);
            if (node.IsChecked == true)
                list.Add(node.FullName);
            XapOptimizerProject.Current.IsSavePending = true;
        }

        private void EnableObfuscation_Click(object sender, RoutedEventArgs e)
        {
            // Marks a save even when the checkbox ends up in the state it already had.
            XapOptimizerProject.Current.ObfuscationContext.EnableObfuscation = checkEnableObfuscation.IsChecked == true;
            XapOptimizerProject.Current.IsSavePending = true;
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Lower-cases the search text once here, and Filter lower-cases each name, so matching
            // ignores case.
            if (nodes != null)
            {
                foreach (var node in nodes)
                    Filter(node, SearchTextBox.Text.ToLower());
            }
        }

        /// <summary>
        /// A node is visible when its name holds the text or one of its children is visible.
        /// </summary>
        private static bool Filter(ObfuscationNodeViewModel node, string text)
        {
            // Example: with the text "util", a namespace named "Data" stays visible when one of
            // its classes is named "StringUtils". The recursive call sits on the right of |=, so
            // it runs for every child, even after a match, and every descendant gets its own
            // IsVisible.
            bool visible = node.DisplayName.ToLower().Contains(text);
            foreach (var child in node.ChildNodes)
                visible |= Filter(child, text);
            node.IsVisible = visible;
            return visible;
        }
    }
}

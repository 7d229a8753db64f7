/*
 * Builds and drives a tree of dependency view-models for pruning. A BackgroundWorker reads
 * XapOptimizerProject.Current.DependencyAnalysisContext to build the nodes: the application,
 * optimizable assemblies with their namespace, class, resource and element children, and
 * non-optimizable assemblies. It then links the nodes that depend on each other and restores saved
 * pins. Once the tree is loaded, selecting a node fills the parent and child dependency lists and
 * a syntax-coloured XAML preview. The selected TreeViewItem containers are kept as a back and
 * forward history, and the filter check boxes and search box set each node's IsVisible.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using C1.Silverlight.XapOptimizer.Analysis;
using C1.Silverlight.XapOptimizer.UI.Properties;
using C1.Silverlight.XapOptimizer.UI.ViewModel;
using Mono.Cecil;

namespace C1.Silverlight.XapOptimizer.UI.View.Controls
{
    /// <summary>
    /// Interaction logic for PruningControl.xaml
    /// </summary>
    public partial class PruningControl : UserControl
    {
        /// <summary>
        /// Position in selectedTreeViewItems of the item now shown; Previous and Next move it, and
        /// a fresh selection sets it to the last entry.
        /// </summary>
        private int selectedTreeViewItemIndex;
        /// <summary>
        /// History of selected tree containers in selection order. It holds TreeViewItem objects,
        /// not view-models, so they are only valid for the tree that produced them.
        /// </summary>
        private readonly List<TreeViewItem> selectedTreeViewItems = new List<TreeViewItem>();
        /// <summary>
        /// Cleared by Previous and Next just before they focus an item, so the Selected event
        /// raised by that focus does not append the item again; PruningTreeViewItem_Selected sets
        /// it back to true.
        /// </summary>
        private bool addToSelected = true;

        public PruningControl()
        {
            this.InitializeComponent();

            // Space toggles the pin on the selected node. A node that is not pinned but already
            // has pinners is left alone, while a pinned node can always be unpinned this way.
            this.pruningTree.KeyDown += (s, e) =>
            {
                if (e.Key != Key.Space)
                {
                    return;
                }

                if (this.pruningTree.SelectedItem == null)
                {
                    return;
                }

                var node = (DependencyNodeViewModel)this.pruningTree.SelectedItem;

                if (node.Pinners.Count > 0 && !node.IsPinned)
                {
                    return;
                }

                node.IsPinned = !node.IsPinned;
            };
        }

        private void PruningControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Resets the navigation history, buttons and filters, then starts building a new
        /// view-model in the background; the tree is replaced only when the worker completes.
        /// </summary>
        public void Initialize()
        {
            // The history holds items of the tree that is about to be replaced.
            this.selectedTreeViewItems.Clear();
            this.addToSelected = true;
            this.previousButton.IsEnabled = false;
            this.nextButton.IsEnabled = false;
            this.ResetFilterControls();
            this.CreateViewModel();
        }

        /// <summary>
        /// The view-model is built off the UI thread. RunWorkerCompleted is raised on the thread
        /// that called RunWorkerAsync, so the handler can touch the tree and the DataContext.
        /// </summary>
        private void CreateViewModel()
        {
            BackgroundWorker worker = new BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = false
            };
            worker.DoWork += this.CreateViewModel_DoWork;
            worker.RunWorkerCompleted += (s, args) =>
            {
                // WPF throws if ItemsSource is used while the Items collection still holds
                // directly added items, so those are cleared before the new DataContext binds.
                if (this.pruningTree.ItemsSource == null)
                {
                    this.pruningTree.Items.Clear();
                }

                this.DataContext = new PruningViewModel
                {
                    DependencyNodes = (IEnumerable<DependencyNodeViewModel>)args.Result
                };
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread and returns the top-level list through e.Result. Its order is
        /// the application node, then optimizable assemblies, then non-optimizable ones. Only
        /// optimizable assemblies get children: namespaces in sorted order, each holding its
        /// classes sorted by name, followed by one resource node per XAML resource holding its
        /// elements.
        /// </summary>
        private void CreateViewModel_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;

            List<DependencyNodeViewModel> dependencyNodes = new List<DependencyNodeViewModel>();

            DependencyNodeViewModel applicationNode = null;

            // The application node exists only when an application assembly was found; when it is
            // null, it is also passed as null to every class and element node constructor below.
            if (XapOptimizerProject.Current.DependencyAnalysisContext.ApplicationAssembly != null)
            {
                applicationNode = new DependencyNodeViewModel(DependencyNodeViewModelType.Application, XapOptimizerProject.Current.DependencyAnalysisContext.ApplicationAssembly.Name.Name)
                                      {
                                        IsOptimizable = true,
                                        ReflectionSources = XapOptimizerProject.Current.DependencyAnalysisContext.ReflectionSources.Where(rs => rs.DeclaringType.Module.Assembly == XapOptimizerProject.Current.DependencyAnalysisContext.ApplicationAssembly).ToList()
                                      };

                dependencyNodes.Add(applicationNode);
            }

            // Non-optimizable assemblies become childless nodes; only the optimizable list is
            // walked below to add namespaces and resources.
            List<DependencyNodeViewModel> assemblyNodes = XapOptimizerProject.Current.DependencyAnalysisContext.OptimizableAssemblies.Select(asm => new DependencyNodeViewModel(DependencyNodeViewModelType.Assembly, asm.Name.Name) { IsOptimizable = true }).ToList();
            IEnumerable<DependencyNodeViewModel> nonOptimizableNodes = XapOptimizerProject.Current.DependencyAnalysisContext.NonOptimizableAssemblies.Select(asm => new DependencyNodeViewModel(DependencyNodeViewModelType.Assembly, asm.Name.Name) { IsOptimizable = false });

            dependencyNodes.AddRange(assemblyNodes);
            dependencyNodes.AddRange(nonOptimizableNodes.ToList());

            // Progress runs from 10 to 90 across the assemblies and ends at 100. With 4 assemblies
            // the reports are 10, 30, 50, 70, 90 and 100. When there are no optimizable assemblies
            // the loop body never runs, so the division is never reached.
            worker.ReportProgress(10);

            int count = 1;
            foreach (DependencyNodeViewModel assembly in assemblyNodes)
            {
                // Types are matched to the assembly node by simple assembly name against
                // DisplayName, and each namespace appears once.
                IEnumerable<string> namespaces = XapOptimizerProject.Current.DependencyAnalysisContext.TypeDependencyNodes
                   .Where(typeNode => typeNode.Type.Module.Assembly.Name.Name == assembly.DisplayName)
                   .OrderBy(typeNode => typeNode.Type.Namespace)
                   .Select(typeNode => typeNode.Type.Namespace).Distinct();

                // ChildNodes is assigned a List here so resource nodes can be appended after the
                // namespaces further down.
                assembly.ChildNodes = namespaces
                    .Select(n => new DependencyNodeViewModel(DependencyNodeViewModelType.Namespace, n) { IsOptimizable = true, ParentNode = assembly })
                    .ToList();

                foreach (var ns in assembly.ChildNodes)
                {
                    // Each class node gets the reflection sources whose declaring type has the
                    // same full name as its type.
                    IEnumerable<DependencyNodeViewModel> classes = XapOptimizerProject.Current.DependencyAnalysisContext.TypeDependencyNodes
                        .Where(typeNode => typeNode.Type.Module.Assembly.Name.Name == assembly.DisplayName && typeNode.Type.Namespace == ns.DisplayName)
                        .OrderBy(typeNode => typeNode.Type.Name)
                        .Select(typeNode => new DependencyNodeViewModel(
                            applicationNode,
                            typeNode)
                        {
                            IsOptimizable = true,
                            ReflectionSources = XapOptimizerProject.Current.DependencyAnalysisContext.ReflectionSources.Where(rs => rs.DeclaringType.FullName == typeNode.Type.FullName).ToList(),
                            ParentNode = ns
                        });
                    ns.ChildNodes = classes.ToList();
                }

                IEnumerable<XamlDependencyNode> xamlNodes = XapOptimizerProject.Current.DependencyAnalysisContext.XamlDependencyNodes
                    .Where(xamlNode => xamlNode.Assembly.Name.Name == assembly.DisplayName);

                IEnumerable<string> resources = xamlNodes.Select(xamlNode => xamlNode.ResourceName).Distinct();

                foreach (string resource in resources)
                {
                    // The display name comes from the PRUNING_RESOURCE_ID format.
                    // TreeViewItem_MouseLeftButtonDown and ReferenceLink_Click rebuild it with the
                    // same format to find this node, so all three must stay in step.
                    var resourceNode = new DependencyNodeViewModel(DependencyNodeViewModelType.Resource, string.Format(CultureInfo.CurrentUICulture, Properties.Resources.PRUNING_RESOURCE_ID, resource));
                    resourceNode.IsOptimizable = true;
                    resourceNode.ParentNode = assembly;
                    assembly.ChildNodes.Add(resourceNode);
                    IEnumerable<XamlDependencyNode> resourceXamlNodes = XapOptimizerProject.Current.DependencyAnalysisContext.XamlDependencyNodes
                        .Where(xamlNode => xamlNode.Assembly.Name.Name == assembly.DisplayName && xamlNode.ResourceName == resource);
                    var elementNodes = resourceXamlNodes.Select(xamlNode => new DependencyNodeViewModel(
                        applicationNode,
                        xamlNode)
                    {
                        IsOptimizable = true,
                        ParentNode = resourceNode
                    });
                    // Element nodes keep the order of XamlDependencyNodes; unlike classes, they
                    // are not sorted.
                    resourceNode.ChildNodes = elementNodes.ToList();
                }

                worker.ReportProgress(10 + count * 80 / assemblyNodes.Count);
                ++count;
            }

            // For every node with an analysis node, this adds each other view-model whose analysis
            // node appears in its ChildNodes. The Distinct call keeps one entry per view-model,
            // and the scan compares every pair of nodes.
            var allNodes = dependencyNodes.GetAllNodes();
            foreach (var node in allNodes)
            {
                if (node != null && node.DependencyNode != null)
                {
                    var dependantNodes = allNodes.Where(n => n.DependencyNode != null && node.DependencyNode.ChildNodes.Contains(n.DependencyNode) && n != node);
                    dependantNodes = dependantNodes.Distinct();
                    foreach (var dependant in dependantNodes)
                    {
                        node.DependantNodes.Add(dependant);
                    }
                }
            }

            foreach (var childNode in allNodes)
            {
                PinnedNode pinnedNode = childNode.CreatePinnedNode();

                // A restored pin is taken out of the project's PinnedNodes as it is matched, so
                // IsPinned is set only for nodes whose pinned record was still present.
                if (pinnedNode != null && XapOptimizerProject.Current.PinnedNodes.Remove(pinnedNode))
                {
                    childNode.IsPinned = true;
                }
            }

            worker.ReportProgress(100);
            e.Result = dependencyNodes;
        }

        /// <summary>
        /// Fills the child and parent dependency lists for the selected node and shows its XAML
        /// when the node comes from a XAML resource.
        /// </summary>
        private void PruningTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            DependencyNodeViewModel selectedNode = e.NewValue as DependencyNodeViewModel;

            if (selectedNode == null)
            {
                return;
            }

            PruningViewModel viewModel;

            if (this.DataContext != null)
            {
                viewModel = this.DataContext as PruningViewModel;
            }
            else
            {
                viewModel = new PruningViewModel();
            }

            // Nodes without an analysis node have no dependencies to show, so the lists are
            // cleared and the XAML tab is emptied and disabled. This requires the rich text box to
            // be the direct content of a TabItem inside a TabControl; the first tab is selected so
            // the disabled one is not left showing.
            if (selectedNode.DependencyNode == null)
            {
                viewModel.ChildDependantNodes = null;
                viewModel.ParentDependantNodes = null;

                this.xamlRichTextBox.Document = new FlowDocument();
                (this.xamlRichTextBox.Parent as TabItem).IsEnabled = false;
                ((this.xamlRichTextBox.Parent as TabItem).Parent as TabControl).Items.Cast<TabItem>().First().IsSelected = true;
                return;
            }

            var allNodes = viewModel.DependencyNodes.GetAllNodes();

            // Child dependants are the nodes that the selected node's analysis node points to, and
            // parent dependants are the nodes that point to it. Both queries are lazy until the
            // ToList calls at the end.
            var childNodes = allNodes.Where(dn => dn.DependencyNode != null && selectedNode.DependencyNode.ChildNodes.Contains(dn.DependencyNode) && dn != selectedNode);
            var parentNodes = allNodes.Where(dn => dn.DependencyNode != null && dn.DependencyNode.ChildNodes.Contains(selectedNode.DependencyNode) && dn != selectedNode);

            XamlDependencyNode xamlDependencyNode = selectedNode.DependencyNode as XamlDependencyNode;
            if (xamlDependencyNode != null)
            {
                var xElement = DependencyHelper.GetXamlContentFromNode(xamlDependencyNode);
                // When no XAML element is returned, the preview is not replaced, but the tab is
                // still enabled.
                if (xElement != null)
                {
                    this.xamlRichTextBox.Document = this.GetDocumentFromXaml(xElement.ToString());
                }

                (this.xamlRichTextBox.Parent as TabItem).IsEnabled = true;
            }
            else
            {
                this.xamlRichTextBox.Document = new FlowDocument();
                (this.xamlRichTextBox.Parent as TabItem).IsEnabled = false;
                ((this.xamlRichTextBox.Parent as TabItem).Parent as TabControl).Items.Cast<TabItem>().First().IsSelected = true;
            }

            viewModel.ChildDependantNodes = childNodes.ToList();
            viewModel.ParentDependantNodes = parentNodes.ToList();
        }

        /// <summary>
        /// Handles the Selected event raised by a TreeViewItem; OriginalSource is the container
        /// that became selected.
        /// </summary>
        private void PruningTreeViewItem_Selected(object sender, RoutedEventArgs e)
        {
            if (this.addToSelected)
            {
                // A new selection always lands at the end of the list, even after stepping back,
                // and the current index moves to it.
                this.selectedTreeViewItems.Add(e.OriginalSource as TreeViewItem);
                this.selectedTreeViewItemIndex = this.selectedTreeViewItems.Count - 1;
                this.previousButton.IsEnabled = this.selectedTreeViewItems.Count > 1;
            }

            // Re-armed here, so only the one Selected event that follows a Previous or Next focus
            // is left out of the history.
            this.addToSelected = true;
        }

        /// <summary>
        /// A double-click on an entry in the dependencies list jumps to that node in the main tree.
        /// Assembly, namespace and class nodes are matched by display name, each searched only
        /// inside its parent's children, and First throws when nothing matches.
        /// </summary>
        private void TreeViewItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount < 2)
            {
                return;
            }
            if (!(this.dependenciesTree.SelectedItem is DependencyNodeViewModel))
            {
                return;
            }

            var dependantNode = (DependencyNodeViewModel)this.dependenciesTree.SelectedItem;
            if (dependantNode == null || dependantNode.DependencyNode == null)
            {
                return;
            }

            var viewModel = this.DataContext as PruningViewModel;
            IEnumerable<DependencyNodeViewModel> allNodes = viewModel.DependencyNodes.GetAllNodes();

            if (dependantNode.DependencyNode is TypeDependencyNode)
            {
                var typeNode = dependantNode.DependencyNode as TypeDependencyNode;

                var assemblyNode = allNodes.Where(n => n.DependencyNodeViewModelType == DependencyNodeViewModelType.Assembly && n.DisplayName == typeNode.Type.Module.Assembly.Name.Name).First();
                var namespaceNode = allNodes.Where(n => n.DependencyNodeViewModelType == DependencyNodeViewModelType.Namespace && n.DisplayName == typeNode.Type.Namespace && assemblyNode.ChildNodes.Contains(n)).First();
                // The class is matched on Type.Name, so this relies on a type node's display name
                // being its short type name.
                var classNode = allNodes.Where(n => n.DependencyNodeViewModelType == DependencyNodeViewModelType.Class && n.DisplayName == typeNode.Type.Name && namespaceNode.ChildNodes.Contains(n)).First();

                // Item containers are generated only after the parent is expanded and laid out.
                // Without the UpdateLayout calls, ContainerFromItem on the next level would return
                // null.
                TreeViewItem assemblyItem = (TreeViewItem)pruningTree.ItemContainerGenerator.ContainerFromItem(assemblyNode);
                assemblyItem.IsExpanded = true;
                assemblyItem.UpdateLayout();

                TreeViewItem namespaceItem = (TreeViewItem)assemblyItem.ItemContainerGenerator.ContainerFromItem(namespaceNode);
                namespaceItem.IsExpanded = true;
                namespaceItem.UpdateLayout();

                TreeViewItem classItem = (TreeViewItem)namespaceItem.ItemContainerGenerator.ContainerFromItem(classNode);
                // Focusing a TreeViewItem selects it, which fires the selection handlers and adds
                // the item to the history.
                classItem.Focus();
            }
            else
            {
                // Any dependency that is not a type is taken as a XAML node. It is found through
                // the assembly, then the resource node with the formatted name, then the element
                // whose display name equals the node's ToString.
                var xamlNode = dependantNode.DependencyNode as XamlDependencyNode;

                var assemblyNode = allNodes.Where(n => n.DependencyNodeViewModelType == DependencyNodeViewModelType.Assembly && n.DisplayName == xamlNode.Assembly.Name.Name).First();
                var resourceNode = allNodes.Where(n => { return n.DependencyNodeViewModelType == DependencyNodeViewModelType.Resource && n.DisplayName == string.Format(CultureInfo.CurrentUICulture, Properties.Resources.PRUNING_RESOURCE_ID, xamlNode.ResourceName) && assemblyNode.ChildNodes.Contains(n); }).First();
                var elementNode = allNodes.Where(n => n.DependencyNodeViewModelType == DependencyNodeViewModelType.ResourceElement && n.DisplayName == xamlNode.ToString() && resourceNode.ChildNodes.Contains(n)).First();

                TreeViewItem assemblyItem = (TreeViewItem)pruningTree.ItemContainerGenerator.ContainerFromItem(assemblyNode);
                assemblyItem.IsExpanded = true;
                assemblyItem.UpdateLayout();

                TreeViewItem resourceItem = (TreeViewItem)assemblyItem.ItemContainerGenerator.ContainerFromItem(resourceNode);
                resourceItem.IsExpanded = true;
                resourceItem.UpdateLayout();

                TreeViewItem xamlItem = (TreeViewItem)resourceItem.ItemContainerGenerator.ContainerFromItem(elementNode);
                xamlItem.Focus();
            }
        }

        /// <summary>
        /// Follows a StaticResource or DynamicResource link in the XAML preview. It looks in the
        /// selected element's own assembly and resource for the element whose Key equals the link
        /// text.
        /// </summary>
        private void ReferenceLink_Click(object sender, RoutedEventArgs e)
        {
            Hyperlink hyperlink = (Hyperlink)sender;
            // The link text is the first Run of the hyperlink, which GetDocumentFromXaml creates
            // holding only the reference key.
            Run run = (Run)hyperlink.Inlines.First();
            string key = run.Text;
            DependencyNodeViewModel selectedNode = (DependencyNodeViewModel)pruningTree.SelectedItem;
            // The history entry at the current index is the container of the item now shown, and
            // the assembly container is found from it below.
            TreeViewItem currentItem = this.selectedTreeViewItems[this.selectedTreeViewItemIndex];
            if (selectedNode != null && selectedNode.DependencyNode != null && selectedNode.DependencyNode is XamlDependencyNode)
            {
                var xamlNode = selectedNode.DependencyNode as XamlDependencyNode;

                var assembly = xamlNode.Assembly;
                var resource = xamlNode.ResourceName;

                PruningViewModel viewModel = this.DataContext as PruningViewModel;

                var allNodes = viewModel.DependencyNodes.GetAllNodes();

                var xamlNodes = allNodes
                    .Select(n => new { n, xamlNode = n.DependencyNode as XamlDependencyNode })
                    .Where(a => a.xamlNode != null && a.xamlNode.Assembly == assembly && a.xamlNode.ResourceName == resource && a.xamlNode.Key == key)
                    .Select(a => a.n);
                // The resource node is the one that directly contains the selected element and
                // carries the formatted resource name.
                var resources = allNodes.Where(n => n.DependencyNodeViewModelType == DependencyNodeViewModelType.Resource && n.ChildNodes.Contains(selectedNode) && n.DisplayName == string.Format(CultureInfo.CurrentUICulture, Properties.Resources.PRUNING_RESOURCE_ID, resource));

                var node = xamlNodes.FirstOrDefault();
                var resourceNode = resources.FirstOrDefault();

                // ContainerFromElement returns the top-level container of pruningTree that holds
                // currentItem, which is the assembly item.
                TreeViewItem assemblyItem = (TreeViewItem)pruningTree.ContainerFromElement(currentItem);
                TreeViewItem resourceItem = (TreeViewItem)assemblyItem.ItemContainerGenerator.ContainerFromItem(resourceNode);
                TreeViewItem nodeItem = (TreeViewItem)resourceItem.ItemContainerGenerator.ContainerFromItem(node);

                // A key defined in another resource, or one that is not in the tree, gives no
                // container, so a message is written instead of moving the selection.
                if (nodeItem == null)
                {
                    App.WriteMessage(Properties.Resources.PRUNING_REFERENCE_XAML_NOT_FOUND, true);
                    return;
                }

                nodeItem.Focus();
            }
        }

        /// <summary>
        /// Steps back one entry in the history. The first entry disables Previous, and any move
        /// back enables Next.
        /// </summary>
        private void PreviousNode_Click(object sender, RoutedEventArgs e)
        {
            if (this.selectedTreeViewItemIndex > 0)
            {
                // Cleared before Focus so the selection that focus causes is not recorded as a new
                // entry.
                this.addToSelected = false;
                this.selectedTreeViewItemIndex--;
                this.selectedTreeViewItems[selectedTreeViewItemIndex].Focus();
                if (this.selectedTreeViewItemIndex == 0)
                {
                    this.previousButton.IsEnabled = false;
                }

                this.nextButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Steps forward one entry in the history; reaching the last entry disables Next, and any
        /// move forward enables Previous.
        /// </summary>
        private void NextNode_Click(object sender, RoutedEventArgs e)
        {
            if (this.selectedTreeViewItemIndex < this.selectedTreeViewItems.Count - 1)
            {
                this.addToSelected = false;
                this.selectedTreeViewItemIndex++;
                this.selectedTreeViewItems[this.selectedTreeViewItemIndex].Focus();
                if (this.selectedTreeViewItemIndex == this.selectedTreeViewItems.Count - 1)
                {
                    this.nextButton.IsEnabled = false;
                }

                this.previousButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Turns an XAML string into a colour-coded FlowDocument with one tag per line. Only the
        /// regex matches are emitted, so text between tags is dropped. As a trace, &lt;Button
        /// Style="{StaticResource Btn}"/&gt; becomes the runs &lt;, Button, Style, ="{,
        /// StaticResource, a space, a link Btn, }", then /&gt;, and a line break.
        /// </summary>
        private FlowDocument GetDocumentFromXaml(string xamlText)
        {
            // A tag is < or </, a name, then attributes that each optionally carry ="value" with
            // no inner quotes, then optional space, an optional / and >. Each attName capture is
            // matched with one attValue capture, which is empty when the attribute has no value.
            string tagMask = "</?(?<tagName>[a-zA-Z0-9_:\\-\\.]+)" + "(\\s+(?<attName>[a-zA-Z0-9_:\\-\\.]+)(?<attValue>(=\"[^\"]+\")?))*" + "\\s*/?>";
            // Matches markup extensions such as {StaticResource Btn}. The reference allows only
            // name characters, so a value like {Binding Path=X} does not match and is shown as
            // plain text.
            string referenceMask = "{\\s*/?(?<resource>(StaticResource|DynamicResource|TemplateBinding|Binding))\\s*(?<reference>[a-zA-Z0-9_:\\-\\.]+)\\s*}";

            Paragraph paragraph = new Paragraph();
            paragraph.Style = (Style)this.Resources["xamlStyle"];

            // tabCount is the nesting depth used for indentation, and maxWidth is the longest line
            // in characters, counting four per level.
            int tabCount = 0;
            double maxWidth = 0;
            foreach (Match match in Regex.Matches(xamlText, tagMask))
            {
                Group tagNameCapture = match.Groups["tagName"];

                // The text from the match start to the tag name is < or </, which is how closing
                // tags are detected.
                string tagString = xamlText.Substring(match.Index, tagNameCapture.Index - match.Index);
                if (tagString.Contains("</"))
                {
                    // The depth drops before the closing tag is laid out so it lines up with its
                    // opening tag.
                    tabCount--;
                }

                double width = match.Length + tabCount * 4;
                if (width > maxWidth)
                {
                    maxWidth = width;
                }

                string tabs = "    ";
                for (int i = 0; i < tabCount; i++)
                {
                    tagString = tabs + tagString;
                }

                paragraph.Inlines.Add(new Run(tagString));

                Run run = new Run(tagNameCapture.Value);
                run.Style = (Style)this.Resources["xamlTagStyle"];
                paragraph.Inlines.Add(run);

                // lastIndex marks where already emitted text ends inside xamlText; after the
                // attributes it points past the last value.
                int lastIndex = tagNameCapture.Index + tagNameCapture.Length;
                Group attributeNameCollection = match.Groups["attName"];
                Group attributeValueCollection = match.Groups["attValue"];
                if (attributeNameCollection != null)
                {
                    CaptureCollection attributeNames = attributeNameCollection.Captures;
                    CaptureCollection attributeValues = attributeValueCollection.Captures;
                    for (int i = 0; i < attributeNames.Count; i++)
                    {
                        run = new Run(" " + attributeNames[i].Value);
                        run.Style = (Style)this.Resources["xamlAttributeStyle"];
                        paragraph.Inlines.Add(run);

                        // The value includes the leading =" and trailing quote, so the reference
                        // indexes below are offsets within this string.
                        string valueString = attributeValues[i].Value;
                        Match referenceMatch = Regex.Match(valueString, referenceMask);

                        if (referenceMatch.Success)
                        {
                            Capture resourceCapture = referenceMatch.Groups["resource"].Captures[0];

                            // The text before the keyword is emitted plain, for example ="{ in
                            // ="{StaticResource Btn}".
                            paragraph.Inlines.Add(new Run(valueString.Substring(0, resourceCapture.Index)));

                            Run resourceRun = new Run(resourceCapture.Value);
                            resourceRun.Style = (Style)this.Resources["xamlTagStyle"];

                            paragraph.Inlines.Add(resourceRun);

                            Capture referenceCapture = referenceMatch.Groups["reference"].Captures[0];

                            // Only StaticResource and DynamicResource keys become links that
                            // ReferenceLink_Click can resolve; Binding and TemplateBinding
                            // references are shown as styled text.
                            if (resourceCapture.Value != "StaticResource" && resourceCapture.Value != "DynamicResource")
                            {
                                Run referenceRun = new Run(" " + referenceCapture.Value);
                                referenceRun.Style = (Style)this.Resources["xamlAttributeStyle"];

                                paragraph.Inlines.Add(referenceRun);
                            }
                            else
                            {
                                paragraph.Inlines.Add(new Run(" "));

                                Hyperlink hyperlink = new Hyperlink(new Run(referenceCapture.Value)
                                {
                                    Style = (Style)this.Resources["xamlAttributeStyle"]
                                });
                                hyperlink.Cursor = Cursors.Hand;
                                hyperlink.Click += this.ReferenceLink_Click;
                                paragraph.Inlines.Add(hyperlink);
                            }

                            // Whatever follows the reference, such as }", is emitted plain.
                            paragraph.Inlines.Add(new Run(valueString.Substring(referenceCapture.Index + referenceCapture.Length)));
                        }
                        else
                        {
                            paragraph.Inlines.Add(new Run(valueString));
                        }

                        lastIndex = attributeValues[i].Index + attributeValues[i].Length;
                    }
                }

                // The rest of the match after the last attribute, which is whitespace and > or />,
                // forms the closing text.
                string closingString = xamlText.Substring(lastIndex, match.Length - lastIndex + match.Index);
                paragraph.Inlines.Add(new Run(closingString));
                paragraph.Inlines.Add(new LineBreak());

                // "match" is an element 
                if (!closingString.Contains("/>") && !tagString.Contains("</"))
                {
                    // The depth rises only after an opening tag that does not close itself, so its
                    // children are indented one more level.
                    tabCount++;
                }
            }

            // The page width scales the longest line by 7.5 per character; a 40-character line
            // gives 300. A fixed-width font keeps the indentation aligned.
            return new FlowDocument(paragraph)
                {
                    PageWidth = maxWidth * 7.5,
                    FontFamily = new FontFamily("Courier New")
                };
        }

        /// <summary>
        /// Replaces the tree with a single status node showing the loading text, which drops the
        /// old view-model.
        /// </summary>
        public void OnClose()
        {
            this.DataContext = new PruningViewModel()
                                   {
                                       DependencyNodes = new List<DependencyNodeViewModel>()
                                                             {
                                                                  new DependencyNodeViewModel(DependencyNodeViewModelType.Status, Properties.Resources.CMD_LOADING_STATUS)
                                                             }
                                   };
        }

        /// <summary>
        /// Sets every check box on and clears the search text, so every node passes the filter.
        /// </summary>
        private void ResetFilterControls()
        {
            this.filterCheckNonOpt.IsChecked = true;
            this.filterCheckPinned.IsChecked = true;
            this.filterCheckPruned.IsChecked = true;
            this.filterCheckRemain.IsChecked = true;
            this.SearchTextBox.Text = string.Empty;
        }

        /// <summary>
        /// Filter changes before any view-model exists are ignored, since EvaluateFilter reads
        /// DataContext.
        /// </summary>
        private void FilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.DataContext == null)
            {
                return;
            }

            this.EvaluateFilter();
        }

        private void FilterCheck_Checked(object sender, RoutedEventArgs e)
        {
            if (this.DataContext == null)
            {
                return;
            }

            this.EvaluateFilter();
        }

        /// <summary>
        /// Sets IsVisible on every node in the tree. Each node is evaluated on its own, and
        /// container nodes re-check their children to decide.
        /// </summary>
        private void EvaluateFilter()
        {
            PruningViewModel viewModel = (PruningViewModel)this.DataContext;

            foreach (DependencyNodeViewModel node in viewModel.DependencyNodes.GetAllNodes())
            {
                node.IsVisible = EvaluateFilterCriteria(node);
            }
        }

        /// <summary>
        /// Decides whether a node is shown. Application nodes are always shown. Assembly, namespace
        /// and resource nodes are shown when pinned, or when any child passes. Class and element
        /// nodes must match the search text and then fit at least one checked category. Any other
        /// node type, such as the status node, is hidden.
        /// </summary>
        private bool EvaluateFilterCriteria(DependencyNodeViewModel node)
        {
            string toBeChecked;
            // The search text is matched against a type's full name, the XAML node's ToString, or
            // the display name for other nodes.
            if (node.DependencyNode is TypeDependencyNode)
            {
                toBeChecked = ((TypeDependencyNode)node.DependencyNode).Type.FullName;
            }
            else if (node.DependencyNode is XamlDependencyNode)
            {
                toBeChecked = ((XamlDependencyNode)node.DependencyNode).ToString();
            }
            else
            {
                toBeChecked = node.DisplayName;
            }

            switch (node.DependencyNodeViewModelType)
            {
                case DependencyNodeViewModelType.Application:
                    return true;
                case DependencyNodeViewModelType.Assembly:
                case DependencyNodeViewModelType.Namespace:
                case DependencyNodeViewModelType.Resource:
                    if (!this.filterCheckNonOpt.IsChecked.Value && !node.IsOptimizable)
                    {
                        return false;
                    }

                    // A non-optimizable assembly has no children to pass, so the check box alone
                    // shows it.
                    if (!node.IsOptimizable)
                    {
                        return true;
                    }

                    // The search text is not tested on containers; they pass through a pinned flag
                    // or through their children.
                    if (this.filterCheckPinned.IsChecked.Value && node.IsPinned)
                    {
                        return true;
                    }

                    foreach (DependencyNodeViewModel n in node.ChildNodes)
                    {
                        if (this.EvaluateFilterCriteria(n))
                        {
                            return true;
                        }
                    }

                    return false;
                case DependencyNodeViewModelType.Class:
                case DependencyNodeViewModelType.ResourceElement:
                    // The match is a lower-cased substring test, so an empty search box matches
                    // every leaf.
                    if (!toBeChecked.ToLower().Contains(this.SearchTextBox.Text.ToLower()))
                    {
                        return false;
                    }

                    if (this.filterCheckPinned.IsChecked.Value && node.IsPinned)
                    {
                        return true;
                    }

                    // A leaf with no pinners counts as pruned, and one with pinners counts as
                    // remaining. For example, with Pruned unchecked and Remain checked, an
                    // unpinned class with zero pinners is hidden.
                    if (this.filterCheckPruned.IsChecked.Value && node.Pinners.Count == 0)
                    {
                        return true;
                    }

                    if (this.filterCheckRemain.IsChecked.Value && node.Pinners.Count > 0)
                    {
                        return true;
                    }

                    return false;
            }

            // Reached for node types that have no case above.
            return false;
        }

        /// <summary>
        /// Unpins every node in the tree.
        /// </summary>
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            PruningViewModel viewModel = (PruningViewModel)this.DataContext;

            foreach (DependencyNodeViewModel node in viewModel.DependencyNodes.GetAllNodes())
            {
                node.IsPinned = false;
            }
        }

        /// <summary>
        /// The button's DataContext is the node of its row. Unlike the Space handler, this toggles
        /// the pin whatever the node's pinner count.
        /// </summary>
        private void pin_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;

            DependencyNodeViewModel node = (DependencyNodeViewModel)button.DataContext;
            node.IsPinned = !node.IsPinned;
        }
    }
}

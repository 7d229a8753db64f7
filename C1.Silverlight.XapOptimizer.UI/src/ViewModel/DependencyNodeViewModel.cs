using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using C1.Silverlight.XapOptimizer.Analysis;
using Mono.Cecil;

namespace C1.Silverlight.XapOptimizer.UI.ViewModel
{
  /// <summary>
  /// Represents an element in the managed dependency tree of the application
  /// </summary>
  public class DependencyNodeViewModel : INotifyPropertyChanged
  {
    /// <summary>
    /// Stores whether the node can be removed during optimization.
    /// </summary>
    private bool isOptimizable = false;

    /// <summary>
    /// Stores whether this node is considered to remain in the xap after optimization.
    /// </summary>
    private bool isVisible;

    /// <summary>
    /// Nodes whose pin keeps this node in the xap. Crawl sets RemainOnOptimization to true exactly
    /// while this set is non-empty, so one node can be held by several pins at once.
    /// </summary>
    private HashSet<DependencyNodeViewModel> _pinners = new HashSet<DependencyNodeViewModel>();

    /// <summary>
    /// Stores the child nodes of the node - usually types of members of the assembly, within the bounds of the assembly boundary.
    /// </summary>
    private IList<DependencyNodeViewModel> childNodes;

    /// <summary>
    /// Stores the dependant nodes of the node - usually types that reference another within the bounds of the assembly boundary.
    /// </summary>
    private IList<DependencyNodeViewModel> dependantNodes;

    /// <summary>
    /// Stores a reference to the object that created this node.
    /// </summary>
    private DependencyNodeViewModel parentNode;

    /// <summary>
    /// Stores the sources that reflect this type or member of this type
    /// </summary>
    private IEnumerable<MethodDefinition> reflectionSources;

    /// <summary>
    /// Initializes an instance of the <see cref="DependencyNodeViewModel"/> class.
    /// </summary>
    /// <param name="applicationNode">An object that represents the application node.</param>
    /// <param name="node">The node.</param>
    /// <exception cref="System.ArgumentNullException">If <paramref name="node"/> is null.</exception>
    public DependencyNodeViewModel(DependencyNodeViewModel applicationNode, DependencyNode node)
    {
      if (node == null) throw new ArgumentNullException("node");

      DependencyNode = node;

      // A node that must stay gets the application node as a permanent pinner. Unpinning other
      // nodes then never brings the count to zero, so RemainOnOptimization stays true.
      if (node.RemainOnOptimization)
      {
        Trace.Assert(applicationNode != null, "If the xap has no main application, no node should remain");
        Pinners.Add(applicationNode);
      }

      // Any other node kind leaves DependencyNodeViewModelType at its default and DisplayName
      // null.
      if (DependencyNode is TypeDependencyNode)
      {
        DependencyNodeViewModelType = DependencyNodeViewModelType.Class;

        DisplayName = (DependencyNode as TypeDependencyNode).Type.Name;
      }
      else if(DependencyNode is XamlDependencyNode)
      {
        DependencyNodeViewModelType = DependencyNodeViewModelType.ResourceElement;

        DisplayName = (DependencyNode as XamlDependencyNode).ToString();
      }

      childNodes = new List<DependencyNodeViewModel>();
      dependantNodes = new List<DependencyNodeViewModel>();
      isVisible = true; // all nodes are visible by default
    }

    /// <summary>
    /// Used for grouping nodes such as the xap, assemblies and namespaces. DependencyNode stays
    /// null here, which Crawl checks for.
    /// </summary>
    public DependencyNodeViewModel(DependencyNodeViewModelType nodeType, string displayName)
    {
      DependencyNodeViewModelType = nodeType;
      DisplayName = displayName;

      childNodes = new List<DependencyNodeViewModel>();
      dependantNodes = new List<DependencyNodeViewModel>();
      isVisible = true;

      // The xap root is its own pinner, so its Pinners set is never empty.
      if (nodeType == DependencyNodeViewModelType.Xap)
        Pinners.Add(this);
    }

    /// <summary>
    /// Occurs when a property value is changed.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Gets or sets the child nodes of the node.
    /// </summary>
    /// <value>The child nodes of the node.</value>
    public IList<DependencyNodeViewModel> ChildNodes
    {
      get
      {
        return childNodes;
      }
      set
      {
        childNodes = value;

        if (PropertyChanged != null)
          PropertyChanged(this, new PropertyChangedEventArgs("ChildNodes"));
      }
    }

    /// <summary>
    /// Gets or sets the dependant nodes of the node.
    /// </summary>
    /// <value>The dependant nodes of the node.</value>
    public IList<DependencyNodeViewModel> DependantNodes
    {
      get
      {
        return dependantNodes;
      }
      set
      {
        dependantNodes = value;

        if (PropertyChanged != null)
          PropertyChanged(this, new PropertyChangedEventArgs("DependantNodes"));
      }
    }

    /// <summary>
    /// Gets or sets the parent node of the node.
    /// </summary>
    /// <value>The parent node of the node.</value>
    public DependencyNodeViewModel ParentNode
    {
      get
      {
        return parentNode;
      }
      set
      {
        parentNode = value;

        if (PropertyChanged != null)
          PropertyChanged(this, new PropertyChangedEventArgs("ParentNode"));
      }
    }

    /// <summary>
    /// Gets the dependency node.
    /// </summary>
    /// <value>The dependency node.</value>
    public DependencyNode DependencyNode { get; private set; }

    /// <summary>
    /// Gets the wrapper object type.
    /// </summary>
    /// <value>The type.</value>
    public DependencyNodeViewModelType DependencyNodeViewModelType { get; private set; }

    /// <summary>
    /// Gets the class name.
    /// </summary>
    /// <value>The class name.</value>
    public string DisplayName { get; private set; }

    public bool IsPinned
    {
      get
      {
        return _isPinned;
      }
      set
      {
        // Repeated assignments of the same value return early, so the pinned list is not changed
        // twice and the graph is not crawled again.
        if (value == IsPinned)
          return;

        _isPinned = value;

        // Removal also builds a new descriptor, so it passes a different instance from the one
        // that was added.
        var pinnedNode = CreatePinnedNode();

        if (IsPinned)
          XapOptimizerProject.Current.PinnedNodes.Add(pinnedNode);
        else
          XapOptimizerProject.Current.PinnedNodes.Remove(pinnedNode);

        // Adds or removes this node as a pinner on itself and on everything reachable through
        // dependants and children. Each call starts with a new visited set. The application node
        // and the xap root hold their pins for good, so their own pin is not crawled: unpinning
        // them would take those permanent pins away.
        if (DependencyNodeViewModelType != DependencyNodeViewModelType.Application && DependencyNodeViewModelType != DependencyNodeViewModelType.Xap)
          Crawl(this, this, IsPinned, new HashSet<DependencyNodeViewModel>());

        if (PropertyChanged != null)
          PropertyChanged(this, new PropertyChangedEventArgs("IsPinned"));

        // Only changes made on the UI thread mark the project as needing a save. Pins applied from
        // other threads leave that flag unchanged.
        if (Application.Current.Dispatcher.Thread == Thread.CurrentThread)
          XapOptimizerProject.Current.IsSavePending = true;
      }
    }

    /// <summary>
    /// Namespace and Resource nodes need a ParentNode to supply the assembly name. A Resource node
    /// also needs a first child whose DependencyNode is a XamlDependencyNode, or the cast fails.
    /// Any other node type gets null.
    /// </summary>
    public PinnedNode CreatePinnedNode()
    {
      switch (DependencyNodeViewModelType)
      {
        case DependencyNodeViewModelType.Assembly:
          return new AssemblyPinnedNode { Name = DisplayName };
        case DependencyNodeViewModelType.Namespace:
          return new NamespacePinnedNode { Assembly = ParentNode.DisplayName, Name = DisplayName };
        case DependencyNodeViewModelType.Resource:
          var xaml = (XamlDependencyNode)ChildNodes[0].DependencyNode;
          return new ResourcePinnedNode { Assembly = ParentNode.DisplayName, Name = xaml.ResourceName };
        case DependencyNodeViewModelType.Class:
        case DependencyNodeViewModelType.ResourceElement:
          return new DependencyPinnedNode { Node = DependencyNode };
        default:
          return null;
      }
    }

    private static void Crawl(DependencyNodeViewModel current, DependencyNodeViewModel pinner, bool isPinned,
                              HashSet<DependencyNodeViewModel> reachable)
    {
      // The visited set stops the recursion on dependency cycles. It also makes sure a node
      // reached by two paths is updated only once per pin change.
      if (!reachable.Add(current))
        return;

      if (isPinned)
        current.Pinners.Add(pinner);
      else
        current.Pinners.Remove(pinner);

      // Grouping nodes have no DependencyNode. Removing one pinner keeps the node if another pin
      // still reaches it.
      if (current.DependencyNode != null)
        current.DependencyNode.RemainOnOptimization = current.Pinners.Count > 0;

      // The HashSet does not raise change events itself, so bindings are told here after each
      // change.
      if (current.PropertyChanged != null)
        current.PropertyChanged(current, new PropertyChangedEventArgs("Pinners"));

      foreach (var dependant in current.DependantNodes)
        Crawl(dependant, pinner, isPinned, reachable);

      foreach (var child in current.ChildNodes)
        Crawl(child, pinner, isPinned, reachable);
    }

    private bool _isPinned;

    /// <summary>
    /// Gets or sets whether this node is considered optimizable.
    /// </summary>
    /// <value>Whether this node is optimizable.</value>
    public bool IsOptimizable
    {
      get
      {
        return isOptimizable;
      }
      set
      {
        isOptimizable = value;

        if (PropertyChanged != null)
          PropertyChanged(this, new PropertyChangedEventArgs("IsOptimizable"));
      }
    }

    public HashSet<DependencyNodeViewModel> Pinners { get { return _pinners; } }
    
    /// <summary>
    /// Gets whether or not this type is the source of at least one reflection mention
    /// </summary>
    public bool IsReflectionSource
    {
      get
      {
        // A null value means no sources have been recorded, and it is treated the same as an empty
        // sequence.
        if (ReflectionSources == null) return false;
        return ReflectionSources.Any();
      }
    }

    /// <summary>
    /// Gets or sets a list of the sources that reference the type represented by this node
    /// </summary>
    public IEnumerable<MethodDefinition> ReflectionSources
    {
      get
      {
        return reflectionSources;
      }
      set
      {
        reflectionSources = value;

        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("ReflectionSources"));
      }
    }

    /// <summary>
    /// Gets or sets whether this node remains visible after optimization.
    /// </summary>
    /// <value>Whether this node is visible.</value>
    public bool IsVisible
    {
      get
      {
        return isVisible;
      }
      set
      {
        isVisible = value;

        if (PropertyChanged != null)
          PropertyChanged(this, new PropertyChangedEventArgs("IsVisible"));
      }
    }
  }
}

using System.Collections.Generic;
using System.ComponentModel;

namespace C1.Silverlight.XapOptimizer.UI.ViewModel
{
  /// <summary>
  /// Represents a wrapper around the tree of nodes used to prune the dependency tree.
  /// </summary>
  public class PruningViewModel : INotifyPropertyChanged
  {
    /// <summary>
    /// Stores the nodes that compose the dependency tree.
    /// </summary>
    private IEnumerable<DependencyNodeViewModel> dependencyNodes;

    /// <summary>
    /// Stores the nodes that are children of the current node.
    /// </summary>
    private IEnumerable<DependencyNodeViewModel> childNodes;

    /// <summary>
    /// Stores the nodes that are parent of the current node.
    /// </summary>
    private IEnumerable<DependencyNodeViewModel> parentNodes;

    /// <summary>
    /// Occurs when a property value is changed.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Gets or sets the tree nodes.
    /// </summary>
    /// <value>The tree nodes.</value>
    public IEnumerable<DependencyNodeViewModel> DependencyNodes
    {
      get
      {
        return dependencyNodes;
      }
      set
      {
        // Only assigning a new sequence raises a change. Changes made inside an existing sequence
        // are not reported from here, and assigning the same sequence again still notifies.
        dependencyNodes = value;
        if (PropertyChanged != null)
          PropertyChanged(this, new PropertyChangedEventArgs("DependencyNodes"));
      }
    }

    /// <summary>
    /// Gets or sets the nodes that depend on the current in the tree.
    /// </summary>
    /// <value>The tree dependant nodes.</value>
    public IEnumerable<DependencyNodeViewModel> ChildDependantNodes
    {
      get
      {
        return childNodes;
      }
      set
      {
        // The backing field is called childNodes, but the notification must use the public
        // property name ChildDependantNodes for bindings to update.
        childNodes = value;
        if (PropertyChanged != null)
          PropertyChanged(this, new PropertyChangedEventArgs("ChildDependantNodes"));
      }
    }

    /// <summary>
    /// Gets or sets the nodes that the current depends on in the tree.
    /// </summary>
    /// <value>The tree dependant nodes.</value>
    public IEnumerable<DependencyNodeViewModel> ParentDependantNodes
    {
      get
      {
        return parentNodes;
      }
      set
      {
        // The field parentNodes backs ParentDependantNodes, and the event uses the property name.
        parentNodes = value;
        if (PropertyChanged != null)
          PropertyChanged(this, new PropertyChangedEventArgs("ParentDependantNodes"));
      }
    }
  }
}

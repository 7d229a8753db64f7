using System.Collections.Generic;
using System.Linq;

namespace C1.Silverlight.XapOptimizer.UI.ViewModel
{
  /// <summary>
  /// The kinds of node of the obfuscation tree.
  /// </summary>
  public enum ObfuscationNodeViewModelType
  {
    Assembly,
    Namespace,
    Class,
    Method
  }

  /// <summary>
  /// The access of a member of the obfuscation tree.
  /// </summary>
  public enum NodeAccessModifier
  {
    Public,
    Private,
    Internal,
    Protected
  }

  /// <summary>
  /// The kinds of node of the pruning tree.
  /// </summary>
  public enum DependencyNodeViewModelType
  {
    Xap,
    Application,
    Assembly,
    Namespace,
    Class,
    Resource,
    ResourceElement,
    Status
  }

  public static class DependencyNodeViewModelExtensions
  {
    /// <summary>
    /// Returns every node of the trees, children included.
    /// </summary>
    public static IEnumerable<DependencyNodeViewModel> GetAllNodes(this IEnumerable<DependencyNodeViewModel> nodes)
    {
      return nodes.SelectMany(n => new[] { n }.Concat(n.ChildNodes.GetAllNodes())).ToList();
    }
  }
}

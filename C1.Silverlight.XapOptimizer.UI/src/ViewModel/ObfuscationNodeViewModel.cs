using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using C1.Silverlight.XapOptimizer.Analysis;
using Mono.Cecil;

namespace C1.Silverlight.XapOptimizer.UI.ViewModel
{
  /// <summary>
  /// Represents a member of the managed dependency tree within the bounds that suit obfuscation.
  /// </summary>
  public class ObfuscationNodeViewModel : INotifyPropertyChanged
  {
    /// <summary>
    /// Stores the type of the node.
    /// </summary>
    private ObfuscationNodeViewModelType nodeType;
    /// <summary>
    /// Holds an AssemblyDefinition, TypeReference or MethodDefinition. It is null for nodes made
    /// from a type and display name.
    /// </summary>
    private object clrElement;
    private string displayName;
    private string fullName;
    private ObfuscationNodeViewModel parentNode;
    private IList<ObfuscationNodeViewModel> childNodes;
    private bool? isChecked;
    private bool isVisible;
    private NodeAccessModifier accessModifier;

    /// <summary>
    /// Occurs when a property value is changed.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Gets the type of the clr element wrapped by this object.
    /// </summary>
    /// <value>
    /// The type of the clr element wrapped by this object.
    /// </value>
    public ObfuscationNodeViewModelType ObfuscationNodeViewModelType
    {
      get
      {
        return nodeType;
      }
      set
      {
        nodeType = value;
        OnPropertyChanged("ObfuscationNodeViewModelType");
      }
    }

    /// <summary>
    /// Gets or sets the clr element.
    /// </summary>
    /// <value>The clr element.</value>
    public object ClrElement
    {
      get
      {
        return clrElement;
      }
      set
      {
        clrElement = value;
        OnPropertyChanged("ClrElement");
      }
    }

    /// <summary>
    /// Gets or sets the class name.
    /// </summary>
    /// <value>The class name.</value>
    public string DisplayName
    {
      get
      {
        return displayName;
      }
      set
      {
        displayName = value;
        OnPropertyChanged("DisplayName");
      }
    }

    public string FullName
    {
      get
      {
        return fullName;
      }
      set
      {
        fullName = value;
        OnPropertyChanged("FullName");
      }
    }

    /// <summary>
    /// Gets or sets the parent node.
    /// </summary>
    /// <value>The parent node.</value>
    public ObfuscationNodeViewModel ParentNode
    {
      get
      {
        return parentNode;
      }
      set
      {
        parentNode = value;
        OnPropertyChanged("ParentNode");
      }
    }

    /// <summary>
    /// Gets or sets the node's children.
    /// </summary>
    /// <value>The children node.</value>
    public IList<ObfuscationNodeViewModel> ChildNodes
    {
      get
      {
        return childNodes;
      }
      set
      {
        childNodes = value;
        OnPropertyChanged("ChildNodes");
      }
    }

    /// <summary>
    /// Gets or sets whether to include this node for obfuscation.
    /// </summary>
    /// <value><c>True</c> if the node is marked for obfuscation; otherwise, <c>False</c>.</value>
    /// <remarks>Value is <c>null</c> if its child nodes differ. Value is <c>True</c> if all its children are checked.</remarks>
    public bool? IsChecked
    {
      get
      {
        // Nodes with children derive their state from them. For example, children true, true,
        // false give null, and all true gives true. Only leaves report their own stored value.
        if (ChildNodes.Count > 0)
        {
          bool? cumulativeCheck = ChildNodes[0].IsChecked;

          foreach (var item in ChildNodes)
            if (item.IsChecked != cumulativeCheck)
              return null;

          return cumulativeCheck;
        }
        else
          return isChecked;
      }
      set
      {
        // The value is stored even on a node with children, where the getter ignores it. Setting
        // null pushes null down to every leaf.
        isChecked = value;

        // Each child's setter also notifies this node as its parent, so a parent sees one
        // IsChecked notification per child plus its own.
        foreach (var item in ChildNodes)
          item.IsChecked = value;

        OnPropertyChanged("IsChecked");
      }
    }

    /// <summary>
    /// Gets or sets whether the node is visible.
    /// </summary>
    /// <value>Whether the node is visible.</value>
    public bool IsVisible
    {
      get
      {
        return isVisible;
      }
      set
      {
        isVisible = value;
        OnPropertyChanged("IsVisible");
      }
    }


    /// <summary>
    /// Gets or sets the access modifier of the node.
    /// </summary>
    /// <value>The access modifier.</value>
    public NodeAccessModifier AccessModifier
    {
      get
      {
        return accessModifier;
      }
      set
      {
        accessModifier = value;
        OnPropertyChanged("AccessModifier");
      }
    }

    /// <summary>
    /// Called when [property changed].
    /// </summary>
    /// <param name="name">The name.</param>
    protected void OnPropertyChanged(string name)
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(name));

        // Passes IsChecked up the parent chain so tri-state ancestors refresh. This only happens
        // while this node has a subscriber, so a node with no listener stops it going any higher.
        if (name == "IsChecked" && ParentNode != null)
          ParentNode.OnPropertyChanged("IsChecked");
      }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ObfuscationNodeViewModel"/> class.
    /// </summary>
    /// <param name="nodeType">Type of the node.</param>
    /// <param name="displayName">The display name.</param>
    public ObfuscationNodeViewModel(ObfuscationNodeViewModelType nodeType, string displayName)
    {
      this.nodeType = nodeType;
      this.displayName = displayName;
      // The full name starts out equal to the display name, and callers may replace it later.
      this.fullName = displayName;
      this.childNodes = new List<ObfuscationNodeViewModel>();
      this.isChecked = false;
      this.isVisible = true;
      this.accessModifier = NodeAccessModifier.Public;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ObfuscationNodeViewModel"/> class.
    /// </summary>
    /// <param name="clrElement">The clr element that the UI element represents.</param>
    public ObfuscationNodeViewModel(object clrElement)
    {
      if (clrElement is AssemblyDefinition)
      {
        this.nodeType = ViewModel.ObfuscationNodeViewModelType.Assembly;
        // Any other element type leaves the node type at its default and both names null, but the
        // element itself is still stored below. The TypeReference branch also covers
        // TypeDefinition, which derives from it.
        this.displayName = this.fullName = (clrElement as AssemblyDefinition).Name.Name;
      }
      else if (clrElement is TypeReference)
      {
        this.nodeType = ViewModel.ObfuscationNodeViewModelType.Class;
        this.displayName = this.fullName = (clrElement as TypeReference).Name;
      }
      else if (clrElement is MethodDefinition)
      {
        this.nodeType = ViewModel.ObfuscationNodeViewModelType.Method;
        this.displayName = this.fullName = (clrElement as MethodDefinition).Name;
      }

      this.clrElement = clrElement;
      this.childNodes = new List<ObfuscationNodeViewModel>();
      this.isChecked = false;
      this.isVisible = true;

      switch (this.nodeType)
      {
        case ViewModel.ObfuscationNodeViewModelType.Assembly:
        case ViewModel.ObfuscationNodeViewModelType.Namespace:
        case ViewModel.ObfuscationNodeViewModelType.Class:
          this.accessModifier = NodeAccessModifier.Public;
          break;
        case ViewModel.ObfuscationNodeViewModelType.Method:
          // The mask separates visibility from flags such as Static or Virtual. FamORAssem,
          // FamANDAssem and CompilerControlled match none of the checks below and leave
          // accessModifier at the enum default.
          MethodAttributes attributes = (clrElement as MethodDefinition).Attributes & MethodAttributes.MemberAccessMask;
          if (attributes == MethodAttributes.Public)
            this.accessModifier = NodeAccessModifier.Public;
          if (attributes == MethodAttributes.Private)
            this.accessModifier = NodeAccessModifier.Private;
          if (attributes == MethodAttributes.Assembly)
            this.accessModifier = NodeAccessModifier.Internal;
          if (attributes == MethodAttributes.Family)
            this.accessModifier = NodeAccessModifier.Protected;
          break;
      }
    }

    public override string ToString()
    {
      // Gives output such as "Class=Foo". Invariant culture keeps it the same on every locale.
      return string.Format(CultureInfo.InvariantCulture, "{0}={1}", nodeType.ToString(), FullName);
    }
  }
}

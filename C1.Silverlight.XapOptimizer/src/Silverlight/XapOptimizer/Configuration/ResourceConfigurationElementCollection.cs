using System.Configuration;

namespace C1.Silverlight.XapOptimizer.Configuration
{
  /// <summary>
  /// Represents a collection of <see cref="ResourceConfigurationElement"/> configuration elements.
  /// </summary>
  public class ResourceConfigurationElementCollection : ConfigurationElementCollection
  {
    #region Overrides

    /// <summary>
    /// Gets the type of <see cref="ResourceConfigurationElement"/> collection.
    /// </summary>
    public override ConfigurationElementCollectionType CollectionType
    {
      get
      {
        // AddRemoveClearMap lets configuration files use add, remove and clear directives, and
        // entries inherited from a parent file can be removed or cleared at this level.
        return ConfigurationElementCollectionType.AddRemoveClearMap;
      }
    }

    /// <summary>
    /// Creates a new <see cref="ResourceConfigurationElement"/>.
    /// </summary>
    /// <returns>A new <see cref="ResourceConfigurationElement"/>.</returns>
    protected override ConfigurationElement CreateNewElement()
    {
      return new ResourceConfigurationElement();
    }

    /// <summary>
    /// Gets the element key of specified element.
    /// </summary>
    /// <param name="element">Element to get the key for.</param>
    /// <returns>Key of the specified element.</returns>
    protected override object GetElementKey(ConfigurationElement element)
    {
      var resource = (ResourceConfigurationElement)element;
      // Elements are keyed by Name alone, so two resource entries that share a name count as one
      // entry.
      return resource.Name;
    }

    #endregion

    /// <summary>
    /// Gets a <see cref="ResourceConfigurationElement"/> with specified index from this collection.
    /// </summary>
    public ResourceConfigurationElement this[int index]
    {
      get
      {
        return (ResourceConfigurationElement)BaseGet(index);
      }
      set
      {
        // BaseAdd at an index inserts rather than overwrites, so an existing element is removed
        // first to make the setter act as a replacement.
        if (BaseGet(index) != null)
        {
          BaseRemoveAt(index);
        }
        BaseAdd(index, value);
      }
    }

    /// <summary>
    /// Gets a <see cref="ResourceConfigurationElement"/> with specified name from this collection.
    /// </summary>
    public new ResourceConfigurationElement this[string name]
    {
      get { return (ResourceConfigurationElement)BaseGet(name); }
    }

    /// <summary>
    /// Returns index of specified <see cref="ResourceConfigurationElement"/> in this collection.
    /// </summary>
    /// <param name="resource"><see cref="ResourceConfigurationElement"/> to get the index of.</param>
    /// <returns>Index of specified <see cref="ResourceConfigurationElement"/>.</returns>
    public int IndexOf(ResourceConfigurationElement resource)
    {
      return BaseIndexOf(resource);
    }

    /// <summary>
    /// Adds a <see cref="ResourceConfigurationElement"/> to this collection.
    /// </summary>
    /// <param name="resource"><see cref="ResourceConfigurationElement"/> to add.</param>
    public void Add(ResourceConfigurationElement resource)
    {
      // Passing false means an element whose name matches an existing one replaces it, so adding
      // the same name twice raises no duplicate error.
      BaseAdd(resource, false);
    }

    /// <summary>
    /// Removes a <see cref="ResourceConfigurationElement"/> from this collection.
    /// </summary>
    /// <param name="resource"><see cref="ResourceConfigurationElement"/> to remove.</param>
    public void Remove(ResourceConfigurationElement resource)
    {
      // Removal goes by name, so the membership check stops a different element that happens to
      // share this name from being removed in its place.
      if (BaseIndexOf(resource) >= 0)
        BaseRemove(resource.Name);
    }

    /// <summary>
    /// Removes a <see cref="ResourceConfigurationElement"/> with specified name from this collection.
    /// </summary>
    /// <param name="name">Name of <see cref="ResourceConfigurationElement"/> to remove.</param>
    public void Remove(string name)
    {
      // Removing a name that is not present leaves the collection unchanged.
      BaseRemove(name);
    }

    /// <summary>
    /// Removes a <see cref="ResourceConfigurationElement"/> at specified index from this collection.
    /// </summary>
    /// <param name="index">Index of <see cref="ResourceConfigurationElement"/> to remove.</param>
    public void RemoveAt(int index)
    {
      BaseRemoveAt(index);
    }

    /// <summary>
    /// Clears this collection.
    /// </summary>
    public void Clear()
    {
      BaseClear();
    }
  }
}

using System.Configuration;

namespace C1.Silverlight.XapOptimizer.Configuration
{
  /// <summary>
  /// Represents a collection of <see cref="TypeConfigurationElement"/> configuration elements.
  /// </summary>
  public class TypeConfigurationElementCollection : ConfigurationElementCollection
  {
    #region Overrides

    /// <summary>
    /// Gets the type of <see cref="TypeConfigurationElement"/> collection.
    /// </summary>
    public override ConfigurationElementCollectionType CollectionType
    {
      get
      {
        return ConfigurationElementCollectionType.AddRemoveClearMap;
      }
    }

    /// <summary>
    /// Creates a new <see cref="TypeConfigurationElement"/>.
    /// </summary>
    /// <returns>A new <see cref="TypeConfigurationElement"/>.</returns>
    protected override ConfigurationElement CreateNewElement()
    {
      return new TypeConfigurationElement();
    }

    /// <summary>
    /// Gets the element key of specified element.
    /// </summary>
    /// <param name="element">Element to get the key for.</param>
    /// <returns>Key of the specified element.</returns>
    protected override object GetElementKey(ConfigurationElement element)
    {
      var type = (TypeConfigurationElement)element;
      // The key joins namespace, name and assembly, so "A.B", "C" and "D" give "A.B.C,D"; any two
      // types that format to the same string count as one entry.
      return string.Format("{0}.{1},{2}", type.Namespace, type.Name, type.Assembly);
    }

    #endregion

    /// <summary>
    /// Gets a <see cref="TypeConfigurationElement"/> with specified index from this collection.
    /// </summary>
    public TypeConfigurationElement this[int index]
    {
      get
      {
        return (TypeConfigurationElement)BaseGet(index);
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
    /// Gets a <see cref="TypeConfigurationElement"/> with specified full name from this collection.
    /// </summary>
    public new TypeConfigurationElement this[string fullName]
    {
      // The full name passed here must match the key format exactly, as "Namespace.Name,Assembly"
      // with no space after the comma.
      get { return (TypeConfigurationElement)BaseGet(fullName); }
    }

    /// <summary>
    /// Returns index of specified <see cref="TypeConfigurationElement"/> in this collection.
    /// </summary>
    /// <param name="type"><see cref="TypeConfigurationElement"/> to get the index of.</param>
    /// <returns>Index of specified <see cref="TypeConfigurationElement"/>.</returns>
    public int IndexOf(TypeConfigurationElement type)
    {
      return BaseIndexOf(type);
    }

    /// <summary>
    /// Adds a <see cref="TypeConfigurationElement"/> to this collection.
    /// </summary>
    /// <param name="type"><see cref="TypeConfigurationElement"/> to add.</param>
    public void Add(TypeConfigurationElement type)
    {
      // Passing false means an element whose key matches an existing one replaces it, so re-adding
      // the same type raises no duplicate error.
      BaseAdd(type, false);
    }

    /// <summary>
    /// Removes a <see cref="TypeConfigurationElement"/> from this collection.
    /// </summary>
    /// <param name="type"><see cref="TypeConfigurationElement"/> to remove.</param>
    public void Remove(TypeConfigurationElement type)
    {
      // The key is rebuilt here in the same format as GetElementKey, so both places must change
      // together or removal will miss the element.
      if (BaseIndexOf(type) >= 0)
        BaseRemove(string.Format("{0}.{1},{2}", type.Namespace, type.Name, type.Assembly));
    }

    /// <summary>
    /// Removes a <see cref="TypeConfigurationElement"/> with specified full name from this collection.
    /// </summary>
    /// <param name="fullName">Full name of <see cref="TypeConfigurationElement"/> to remove.</param>
    public void Remove(string fullName)
    {
      BaseRemove(fullName);
    }

    /// <summary>
    /// Removes a <see cref="TypeConfigurationElement"/> at specified index from this collection.
    /// </summary>
    /// <param name="index">Index of <see cref="TypeConfigurationElement"/> to remove.</param>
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

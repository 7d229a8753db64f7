using System.Configuration;

namespace C1.Silverlight.XapOptimizer.Configuration
{
  /// <summary>
  /// Names a type, by namespace, name and assembly.
  /// </summary>
  public class TypeConfigurationElement : ConfigurationElement
  {
    /// <summary>
    /// All three attributes are required: the configuration fails to load when one is missing.
    /// </summary>
    [ConfigurationProperty("namespace", IsRequired = true)]
    public string Namespace
    {
      get { return (string)this["namespace"]; }
      set { this["namespace"] = value; }
    }

    [ConfigurationProperty("name", IsRequired = true)]
    public string Name
    {
      get { return (string)this["name"]; }
      set { this["name"] = value; }
    }

    [ConfigurationProperty("assembly", IsRequired = true)]
    public string Assembly
    {
      get { return (string)this["assembly"]; }
      set { this["assembly"] = value; }
    }
  }

  /// <summary>
  /// Names a resource.
  /// </summary>
  public class ResourceConfigurationElement : ConfigurationElement
  {
    /// <summary>
    /// The name alone is the element's key.
    /// </summary>
    [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
    public string Name
    {
      get { return (string)this["name"]; }
      set { this["name"] = value; }
    }
  }
}

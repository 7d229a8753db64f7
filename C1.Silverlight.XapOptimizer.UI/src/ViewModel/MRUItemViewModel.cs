using System.IO;

namespace C1.Silverlight.XapOptimizer.UI.ViewModel
{
  /// <summary>
  /// Represents an item in a list of most recently used.
  /// </summary>
  public class MRUItemViewModel
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="MRUItemViewModel"/> class.
    /// </summary>
    public MRUItemViewModel()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MRUItemViewModel"/> class.
    /// </summary>
    /// <param name="location">The location.</param>
    public MRUItemViewModel(string location)
    {
      // FileInfo throws on a null, empty or malformed path. The file does not have to exist. Name
      // includes the extension, and FullName is resolved against the current directory when the
      // path is relative.
      FileInfo locationInfo = new FileInfo(location);
      this.ProjectName = locationInfo.Name;
      this.ProjectPath = locationInfo.FullName;
    }

    /// <summary>
    /// Gets or sets the name of the project.
    /// </summary>
    /// <value>The name of the project.</value>
    public string ProjectName { get; set; }

    /// <summary>
    /// Gets or sets the project path.
    /// </summary>
    /// <value>The project path.</value>
    public string ProjectPath { get; set; }
  }
}

using Mono.Cecil;

namespace C1.Silverlight.XapOptimizer.UI
{
    /// <summary>
    /// An assembly of the package with the path of the file it was read from.
    /// </summary>
    public class AssemblyWithPath
    {
        public AssemblyWithPath(AssemblyDefinition assemblyDefinition, string filePath)
        {
            AssemblyDefinition = assemblyDefinition;
            FilePath = filePath;
        }

        public AssemblyDefinition AssemblyDefinition { get; private set; }

        public string FilePath { get; private set; }
    }

    /// <summary>
    /// Resolves the references of the package's assemblies; references to the package's own
    /// assemblies are answered through <see cref="BaseAssemblyResolver.ResolveFailure"/>.
    /// </summary>
    public class SlAssemblyResolver : DefaultAssemblyResolver
    {
    }
}

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using C1.Silverlight.XapOptimizer.Analysis;
using Mono.Cecil;

namespace C1.Silverlight.XapOptimizer.UI
{
    /// <summary>
    /// The analysis of a package, with the assembly of its application.
    /// </summary>
    public class DependencyAnalysisContextUI : DependencyAnalysisContext
    {
        /// <summary>
        /// Gets or sets the assembly whose type derives from System.Windows.Application, or null.
        /// </summary>
        public AssemblyDefinition ApplicationAssembly { get; set; }
    }

    /// <summary>
    /// What an optimization did. List items are "assembly;name"; signed items are
    /// "key file or N/A;assembly".
    /// </summary>
    public class OptimizationResult
    {
        public OptimizationResult()
        {
            TypesRemoved = new List<string>();
            ResourcesRemoved = new List<string>();
            ObfuscatedTypes = new List<string>();
            SignedAssemblies = new List<string>();
        }

        public long XapSizeBefore { get; set; }
        public long XapSizeAfter { get; set; }
        public List<string> TypesRemoved { get; private set; }
        public List<string> ResourcesRemoved { get; private set; }
        public List<string> ObfuscatedTypes { get; private set; }
        public List<string> SignedAssemblies { get; private set; }
    }

    /// <summary>
    /// The types and methods to obfuscate, each named "assembly;full name".
    /// </summary>
    public class ObfuscationContext
    {
        public ObfuscationContext()
        {
            Types = new List<string>();
            Methods = new List<string>();
        }

        public bool EnableObfuscation { get; set; }
        public List<string> Types { get; private set; }
        public List<string> Methods { get; private set; }

        /// <summary>
        /// Gets the name under which a type or method of an assembly is listed.
        /// </summary>
        public static string GetKey(AssemblyDefinition assembly, MemberReference member)
        {
            return assembly.Name.Name + ";" + member.FullName;
        }
    }

    /// <summary>
    /// Whether to sign, and the key of each assembly.
    /// </summary>
    public class SigningContext
    {
        public SigningContext()
        {
            SigningDetails = new ObservableCollection<SigningDetails>();
        }

        public bool EnableSigning { get; set; }

        /// <summary>
        /// Gets or sets the path of the strong name tool.
        /// </summary>
        public string SnToolPath { get; set; }

        public ObservableCollection<SigningDetails> SigningDetails { get; private set; }
    }

    /// <summary>
    /// The key file of one assembly.
    /// </summary>
    public class SigningDetails : INotifyPropertyChanged
    {
        private string assemblyName;
        private string snkFilePath;
        private bool enableSigning;

        public event PropertyChangedEventHandler PropertyChanged;

        public string AssemblyName
        {
            get { return assemblyName; }
            set { assemblyName = value; OnPropertyChanged("AssemblyName"); }
        }

        public string SnkFilePath
        {
            get { return snkFilePath; }
            set { snkFilePath = value; OnPropertyChanged("SnkFilePath"); }
        }

        public bool EnableSigning
        {
            get { return enableSigning; }
            set { enableSigning = value; OnPropertyChanged("EnableSigning"); }
        }

        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}

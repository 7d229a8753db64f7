using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using System.IO;
using System.ComponentModel;
using System.Xml.Linq;
using C1.Silverlight.XapOptimizer.Analysis;
using C1.C1Zip;
using C1.Silverlight.XapOptimizer.Exceptions;
using C1.Silverlight.XapOptimizer.Licensing;
using System.Resources;

namespace C1.Silverlight.XapOptimizer.UI
{
    /// <summary>
    /// Provides an API to access the functionalities of XapOptimizer.
    /// </summary>
    public sealed class XapOptimizerUI
    {
        #region Fields

        #region Manifests with essential information required for scan

        internal XapFileHelper xapHelper;
        internal List<AssemblyWithPath> _assemblies;

        #endregion

        private Func<AssemblyDefinition, bool> assemblyFilter;

        /// <summary>
        /// A delegate to transmit information to external clients on scan progression
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged
        {
            add
            {
                progressDelegate += value;
            }
            remove
            {
                progressDelegate -= value;
            }
        }
        ProgressChangedEventHandler progressDelegate;

        #endregion

        #region Properties

        /// <summary>
        /// Temporary folder extraction path
        /// </summary>
        public String TemporaryStore
        {
            get { return xapHelper.TemporaryStore; }
        }

        /// <summary>
        /// Returns he full file path of the input file
        /// </summary>
        public string XapFilePath
        {
            get { return xapHelper.XapFilePath; }
        }

        /// <summary>
        /// Gets or sets the full file path of the output file
        /// </summary>
        public string OutputXapFilePath
        {
            get; 
            set;
        }

        /// <summary>
        /// Gets or sets a flag indicating that xap file of user be backed up before the optimization process.
        /// </summary>
        public bool BackupXapFile
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the backup folder. Null or blank string, if the backup folder is in the same directory with input xap file.
        /// Otherwise, it must be a valid path.
        /// </summary>
        public string BackupFolder
        {
            get;
            set;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="XapOptimizerUI"/>.
        /// </summary>
        /// <param name="xapFile">The path of the input file whose format is xap.</param>
        public XapOptimizerUI(String xapFile)
        {
            // The output path defaults to the input file, so optimizing overwrites the input
            // package unless OutputXapFilePath is changed first.
            xapHelper = new XapFileHelper(xapFile);
            OutputXapFilePath = xapFile;
        }

        #endregion

        #region Scan

        /// <summary>
        /// Finds the assembly containing the class inheriting from System.Windows.Application
        /// </summary>
        private AssemblyDefinition FindAppAssembly()
        {
            foreach (var assemblyWithPath in _assemblies)
            {
                for (var i = 0; i < assemblyWithPath.AssemblyDefinition.MainModule.Types.Count; i++)
                {
                    var classType = assemblyWithPath.AssemblyDefinition.MainModule.Types[i];
                    if (classType.BaseType != null && classType.BaseType.FullName == "System.Windows.Application")
                    {
                        return assemblyWithPath.AssemblyDefinition;
                    }
                }
            }
            return null;
        }

        private void ReadAssemblies()
        {
            SlAssemblyResolver resolver = new SlAssemblyResolver();
            // Lets references between the package's own assemblies resolve to definitions already
            // read here. During ReadAssemblies only the parts read so far are in the list, so a
            // reference to a later part still fails.
            resolver.ResolveFailure += (s, asmNameRef) =>
                {
                    if (_assemblies != null)
                    {
                        AssemblyWithPath found = _assemblies.Find(awp =>
                            awp.AssemblyDefinition.Name.FullName == asmNameRef.FullName);
                        if (found != null)
                        {
                            return found.AssemblyDefinition;
                        }
                    }

                    return null;
                };

            // Replaced on every call, so definitions read earlier are no longer reachable through
            // this field.
            _assemblies = new List<AssemblyWithPath>();
            foreach (XapFileHelper.AssemblyPart part in xapHelper.Manifest.AssemblyParts)
            {
                // Must match the folder that XapFileHelper.Extract unpacks into
                // (TemporaryStore\XAP).
                String assemblyFilePath = Path.Combine(xapHelper.TemporaryStore, "XAP", part.Source);
                AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(assemblyFilePath, new ReaderParameters()
                    {
                        AssemblyResolver = resolver,
                    });
                _assemblies.Add(new AssemblyWithPath(assembly, assemblyFilePath));
            }
        }

        public DependencyAnalysisContextUI Analyze()
        {
            // Progress runs 0 at start, 4 after extraction, 8 after classification, 8 to 30 for
            // the reference scan, 30 to 95 for the dependency graph, then 100.
            this.OnProgressChanged(0);

            DependencyAnalysisContextUI context = new DependencyAnalysisContextUI();

            xapHelper.Extract();
            this.OnProgressChanged(4);

            this.ReadAssemblies();

            // Lazy query over the list read just above; each enumeration walks that same list
            // again.
            var asms = this._assemblies.Select(awp => awp.AssemblyDefinition);

            // Null when no type derives directly from System.Windows.Application; the filter
            // checks for null before comparing names.
            context.ApplicationAssembly = this.FindAppAssembly();
            // The application assembly and the plugin runtime names are never optimizable; every
            // other assembly is classed as optimizable.
            assemblyFilter = (assembly) =>
            {
                // Assemblies that can be optimized are:
                // 1. The application assemlby which has the name X 
                if (context.ApplicationAssembly != null && assembly.Name.Name == context.ApplicationAssembly.Name.Name)
                {
                    return false;
                }

                if (SL2_PLUGIN_DLLS_NAMES.Contains(assembly.Name.Name))
                {
                    return false;
                }

                byte[] publicKeyToken = assembly.Name.PublicKeyToken;

                // 2. The assemblies which is not signed assembly, that means they do not have public key token
                if (publicKeyToken == null)
                {
                    return true;
                }

                if (publicKeyToken.Length == 0)
                {
                    return true;
                }

                return true;
            };

            // The application assembly is left out of both lists and is held only in
            // ApplicationAssembly.
            foreach (AssemblyDefinition a in asms.Except(new[] { context.ApplicationAssembly }))
            {
                if (assemblyFilter(a))
                {
                    context.OptimizableAssemblies.Add(a);
                }
                else
                {
                    context.NonOptimizableAssemblies.Add(a);
                }
            }

            this.OnProgressChanged(8);

            // Scales the helper's progress into the 8 to 30 band.
            var phReferenceScan = new ProgressHelper(22);
            phReferenceScan.ProgressChanged += (sender, arg) =>
                {
                    this.OnProgressChanged(8 + arg.ProgressPercentage);
                };
            List<TypeReference> neededExternal = DependencyHelper.GetExternalToInternalDependencies(context.ReflectionSources, asms, assemblyFilter, phReferenceScan);

            // These taking rest of the progress
            var phBuildDependencyGraph = new ProgressHelper(65);
            // Scales the helper's progress into the 30 to 95 band.
            phBuildDependencyGraph.ProgressChanged += (sender, arg) =>
                {
                    this.OnProgressChanged(30 + arg.ProgressPercentage);
                };
            DependencyHelper.AnalyzeInternalDependencies(context, asms, assemblyFilter, phBuildDependencyGraph);

            // Types used from outside the optimizable set must survive removal, so they are marked
            // after the graph is built.
            foreach (TypeReference tr in neededExternal)
            {
                DependencyHelper.SetRemainOnOptimization(context.Get(tr));
            }

            // Types of assembly-level attributes are kept as well, because these attributes are
            // not reached through type dependencies.
            foreach (AssemblyDefinition assembly in asms)
            {
                for (int i = 0; i < assembly.CustomAttributes.Count; i++)
                {
                    CustomAttribute ca = assembly.CustomAttributes[i];
                    DependencyHelper.SetRemainOnOptimization(context.Get(ca.Constructor.DeclaringType));
                }
            }

            this.OnProgressChanged(100);
            // Drops all subscribers, so clients must subscribe again before the next Analyze or
            // Optimize.
            progressDelegate = null;

            return context;
        }

        /// <summary>
        /// Optimizes the analyzed assemblies and rebuilds the xap package.
        /// </summary>
        /// <param name="dependencyContext">The analyzed dependency context.</param>
        /// <param name="obfuscationContext">The obfuscation settings.</param>
        /// <param name="signingContext">The signing settings.</param>
        /// <param name="backupFilePath">The path of the backup file, or null if no backup was made.</param>
        public OptimizationResult Optimize(DependencyAnalysisContextUI dependencyContext, ObfuscationContext obfuscationContext, SigningContext signingContext, out string backupFilePath)
        {
            backupFilePath = null;

            // Check the license for XAP optimizer.
            XapOptimizerLicensing.CheckLicense();

            var progressHelper = new ProgressHelper();
            progressHelper.ProgressChanged += (sender, args) =>
                {
                    this.OnProgressChanged(args.ProgressPercentage);
                };

            if (this.BackupXapFile)
            {
                // Backup the current xap file in the back up folder.
                String backupDirectory = Path.Combine(xapHelper.XapDirectoryPath, String.IsNullOrEmpty(this.BackupFolder) ? "backup" : this.BackupFolder);
                string backupFilePathTemp = Path.Combine(backupDirectory, xapHelper.XapFileName);

                try
                {
                    if (!Directory.Exists(backupDirectory))
                    {
                        Directory.CreateDirectory(backupDirectory);
                    }
                    // An existing backup with the same name is overwritten.
                    File.Copy(this.XapFilePath, backupFilePathTemp, true);

                    // Set only after the copy succeeds, so the out value stays null when no backup
                    // is made.
                    backupFilePath = backupFilePathTemp;
                }
                catch (Exception ex)
                {
                    // Any failure while creating the folder or copying is reported as a backup
                    // error that wraps the cause.
                    throw new FileException(FileException.ErrorCode.CannotCreateBackup, backupFilePathTemp,
                        ex);
                }
            }

            OptimizationResult result = DependencyHelper.OptimizeUI(dependencyContext, obfuscationContext, signingContext, this._assemblies, progressHelper);
            
            // Read before Compress, because the output path may be the input file itself.
            result.XapSizeBefore = xapHelper.Size;

            result.XapSizeAfter = xapHelper.Compress(this.OutputXapFilePath);

            // Unpacks the copy made by Analyze again and reads it back in, so the manifest and
            // assemblies reflect the unoptimized package for any later call.
            xapHelper.Extract(false);
            ReadAssemblies();
            this.OnProgressChanged(100);
            progressDelegate = null;
            return result;
        }

        #endregion
        #region Get obfuscatable assemblies

        /// <summary>
        /// Gets a list of assemblies that can be obfsucated
        /// </summary>
        public IEnumerable<AssemblyDefinition> GetObfuscableAssemblies()
        {
            return _assemblies.Where(a => !SL2_MS_DLLS_NAMES.Contains(a.AssemblyDefinition.Name.Name))
                .Select(awp => awp.AssemblyDefinition);
        }

        #endregion
        #region Clean up

        /// <summary>
        /// Deletes all temporary files created by optimization process
        /// </summary>
        public void CleanUp()
        {
            xapHelper.Clean();
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Raised with no user state. Does nothing when no one is subscribed.
        /// </summary>
        private void OnProgressChanged(int progress)
        {
            if (progressDelegate != null)
            {
                progressDelegate(this, new ProgressChangedEventArgs(progress, null));
            }
        }

        #endregion

        #region Static fields

        private static List<string> SL2_MS_DLLS_NAMES = new List<string>()
        {
            "System",
            "Microsoft",
            "mscorlib",
            "System.Xml.Serialization"
        };

        private static List<string> SL2_PLUGIN_DLLS_NAMES = new List<string>()
        {
            "agcore.debug",
            "agcore",
            "coreclr",
            "dbgshim", 
            "Microsoft.VisualBasic",
            "mscordaccore",
            "mscordbi",
            "mscorlib",
            "mscorrc.debug",
            "mscorrc",
            "npctrl",
            "npctrlui",
            "Silverlight.ConfigurationUI",
            "sos",
            "System.Core",
            "System",
            "System.Net",
            "System.Runtime.Serialization",
            "System.ServiceModel",
            "System.ServiceModel.Web",
            "System.Windows.Browser",
            "System.Windows",
            "System.Xml",
            "System.Xml.Serialization",
            "System.ServiceModel.Extensions"
        };

        private static String[] SystemPublicKeys = new[] 
        {
            "b77a5c561934e089", "b03f5f7f11d50a3a", 
            "31bf3856ad364e35", "7cec85d7bea7798e", "b7bd7678b977bd8f"
        };

        private static String[] SDKPublicKeys = new[] 
        {
            "31bf3856ad364e35", "ddd0da4d3e678217"
        };

        #endregion
    }
}

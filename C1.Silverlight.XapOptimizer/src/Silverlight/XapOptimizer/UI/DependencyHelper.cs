using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using C1.Silverlight.XapOptimizer.Analysis;
using C1.Silverlight.XapOptimizer.Exceptions;
using C1.Silverlight.XapOptimizer.Signing;
using Mono.Cecil;

namespace C1.Silverlight.XapOptimizer.UI
{
    /// <summary>
    /// Builds the dependency graph of a package and removes from its assemblies what nothing uses.
    /// </summary>
    public static class DependencyHelper
    {
        /// <summary>
        /// Returns the types of optimizable assemblies that the other assemblies reference from their
        /// code or their XAML, and collects the reflection sources of those assemblies.
        /// </summary>
        public static List<TypeReference> GetExternalToInternalDependencies(IList<MethodDefinition> reflectionSources, IEnumerable<AssemblyDefinition> assemblies, Func<AssemblyDefinition, bool> isOptimizable, ProgressHelper progress)
        {
            // Assemblies are matched by simple name only, ignoring version and key.
            var optimizableNames = new HashSet<string>(assemblies.Where(isOptimizable).Select(a => a.Name.Name));
            var external = assemblies.Where(a => !isOptimizable(a)).ToList();
            var result = new List<TypeReference>();
            int done = 0;
            // Progress runs over the external assemblies; with 3 of them it reports 33, 66, 100.
            progress.ReportProgress(0);
            foreach (var assembly in external)
            {
                // The same type can be added more than once, by code and by XAML.
                result.AddRange(new TypesAnalyzer(assembly).GetReferencedTypes(reflectionSources)
                    .Where(t => optimizableNames.Contains(AssemblyNameOf(t))));
                foreach (var adapter in ResourceAdapter.CreateResourceAdapterCollection(assembly).Where(r => r.IsXaml))
                {
                    // A fresh ProgressHelper keeps the analyzer's own progress off the caller's
                    // bar.
                    var analyzer = new XamlAnalyzer((XElement)adapter.GetResourceData(), assembly, adapter.Name, assemblies, new ProgressHelper());
                    result.AddRange(analyzer.GetReferencedTypes().Where(t => optimizableNames.Contains(AssemblyNameOf(t))));
                }
                progress.ReportProgress(100 * ++done / external.Count);
            }
            progress.ReportProgress(100);
            return result;
        }

        /// <summary>
        /// Builds the type and XAML nodes of the optimizable assemblies and links them.
        /// </summary>
        public static void AnalyzeInternalDependencies(DependencyAnalysisContext context, IEnumerable<AssemblyDefinition> assemblies, Func<AssemblyDefinition, bool> isOptimizable, ProgressHelper progress)
        {
            var optimizable = assemblies.Where(isOptimizable).ToList();
            progress.ReportProgress(0);
            // Nodes of every assembly exist before any is linked, so links across assemblies are kept.
            foreach (var assembly in optimizable)
            {
                // Nested types and types with an empty namespace get no node, so they are never
                // removed below.
                foreach (var type in assembly.MainModule.Types.Where(t => !TypesAnalyzer.IsNestedType(t) && !string.IsNullOrEmpty(t.Namespace)))
                    context.Create(type);
            }
            int done = 0;
            foreach (var assembly in optimizable)
            {
                new TypesAnalyzer(assembly).AnalyzeDependencies(context);
                // Linking fills the first half of the bar; with 3 assemblies it reports 16, 33,
                // 50.
                progress.ReportProgress(50 * ++done / optimizable.Count);
            }

            // Nodes of every resource exist before any is linked, so StaticResource keys resolve
            // across resources.
            var analyzers = new List<XamlAnalyzer>();
            foreach (var assembly in optimizable)
            {
                foreach (var adapter in ResourceAdapter.CreateResourceAdapterCollection(assembly).Where(r => r.IsXaml))
                {
                    var xaml = (XElement)adapter.GetResourceData();
                    var analyzer = new XamlAnalyzer(xaml, assembly, adapter.Name, assemblies, new ProgressHelper());
                    analyzer.CreateNodes(context);
                    analyzers.Add(analyzer);
                    // The code-behind class of the markup loads all of it.
                    var classAttribute = xaml.Attribute(XNamespace.Get("http://schemas.microsoft.com/winfx/2006/xaml") + "Class");
                    // Null when the class is not defined in this assembly's main module; the
                    // markup is then linked from nothing here.
                    var classType = classAttribute == null ? null : assembly.MainModule.GetType(classAttribute.Value);
                    if (classType != null)
                    {
                        foreach (var node in context.XamlDependencyNodes.Where(n => n.Assembly == assembly && n.ResourceName == adapter.Name))
                            DependencyNode.Link(context.Get(classType), node);
                    }
                }
            }
            done = 0;
            // The second half; with no XAML resources the loop does not run and nothing is divided
            // by zero.
            foreach (var analyzer in analyzers)
            {
                analyzer.AddChildNodes(context);
                progress.ReportProgress(50 + 50 * ++done / analyzers.Count);
            }
            progress.ReportProgress(100);
        }

        /// <summary>
        /// Marks the node and all it depends on to remain; null is ignored.
        /// </summary>
        public static void SetRemainOnOptimization(DependencyNode node)
        {
            // The visited set ends cycles, and the explicit stack keeps long chains off the call
            // stack.
            var visited = new HashSet<DependencyNode>();
            var pending = new Stack<DependencyNode>();
            if (node != null)
                pending.Push(node);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                if (!visited.Add(current))
                    continue;
                current.RemainOnOptimization = true;
                foreach (var child in current.ChildNodes)
                    pending.Push(child);
            }
        }

        /// <summary>
        /// Gets the XAML of a node.
        /// </summary>
        public static XElement GetXamlContentFromNode(XamlDependencyNode node)
        {
            return node == null ? null : node.Element;
        }

        /// <summary>
        /// Removes the types and XAML nodes not marked to remain, obfuscates and signs what the
        /// contexts select, and writes the changed assemblies back to their files.
        /// </summary>
        public static OptimizationResult OptimizeUI(DependencyAnalysisContextUI context, ObfuscationContext obfuscation, SigningContext signing, List<AssemblyWithPath> assemblies, ProgressHelper progress)
        {
            var result = new OptimizationResult();
            var changed = new HashSet<AssemblyDefinition>(context.OptimizableAssemblies);
            var all = assemblies.Select(a => a.AssemblyDefinition).ToList();
            progress.ReportProgress(0);

            // Signing is checked first, so a missing key or tool leaves the assemblies untouched.
            var toSign = new List<KeyValuePair<AssemblyWithPath, string>>();
            if (signing != null && signing.EnableSigning)
                toSign = PrepareSigning(signing, assemblies, changed, result);

            foreach (var assembly in context.OptimizableAssemblies)
            {
                var module = assembly.MainModule;
                foreach (var node in context.TypeDependencyNodes.Where(n => n.Type.Module == module && !n.RemainOnOptimization).ToList())
                {
                    module.Types.Remove(node.Type);
                    // Entries take the form "module;namespace.type".
                    result.TypesRemoved.Add(module.Name + ";" + node.Type.FullName);
                }
                // The nodes hold the elements of the analysis; the same elements are found by position
                // in a fresh read of the resource.
                var adapters = ResourceAdapter.CreateResourceAdapterCollection(assembly);
                foreach (var resource in context.XamlDependencyNodes.Where(n => n.Assembly == assembly && !n.RemainOnOptimization).GroupBy(n => n.ResourceName))
                {
                    // Every node's resource must be a XAML resource of this assembly, or First
                    // throws.
                    var adapter = adapters.First(a => a.IsXaml && a.Name == resource.Key);
                    var xaml = (XElement)adapter.GetResourceData();
                    // The list is taken before any removal, so indexes stay those of the original
                    // order: nodes at positions 1 and 3 remove elements 1 and 3, not 1 and 4.
                    var elements = xaml.Elements().ToList();
                    foreach (var node in resource)
                    {
                        // The index is the node element's place among its siblings in the analysis
                        // tree, so only top-level elements of the resource can be removed this
                        // way.
                        elements[node.Element.ElementsBeforeSelf().Count()].Remove();
                        result.ResourcesRemoved.Add(module.Name + ";" + resource.Key + ": " + node);
                    }
                    adapter.SetResourceData(xaml);
                }
            }
            progress.ReportProgress(40);

            // Runs after removal, so removed types are neither renamed nor listed.
            if (obfuscation != null && obfuscation.EnableObfuscation)
                Obfuscate(obfuscation, all, changed, result);
            progress.ReportProgress(60);


            // Only changed assemblies are written, each over its own file.
            foreach (var item in assemblies.Where(a => changed.Contains(a.AssemblyDefinition)))
            {
                try
                {
                    item.AssemblyDefinition.Write(item.FilePath);
                }
                catch (Exception ex)
                {
                    // The assembly's simple name is what the user's message shows.
                    throw new OptimizationException(OptimizationException.ErrorCode.CannotOptimizeAssembly, item.AssemblyDefinition.Name.Name, ex);
                }
            }
            progress.ReportProgress(90);

            // Signing works on the written files, so it comes after every write.
            var manager = new SigningManager(new SigningOptions { SnToolPath = signing == null ? null : signing.SnToolPath });
            foreach (var item in toSign)
                manager.SignAssembly(item.Key.FilePath, item.Value);
            progress.ReportProgress(100);
            return result;
        }

        /// <summary>
        /// Renames the selected methods and types, and what refers to them in the package: methods
        /// first, while the names of their types still match the selection.
        /// </summary>
        private static void Obfuscate(ObfuscationContext obfuscation, List<AssemblyDefinition> all, HashSet<AssemblyDefinition> changed, OptimizationResult result)
        {
            // One counter for methods and types keeps every new name distinct in a run: the 27th
            // name is "_1a".
            int counter = 0;
            foreach (var assembly in all)
            {
                foreach (var method in assembly.MainModule.GetTypes().SelectMany(t => t.Methods)
                    .Where(m => obfuscation.Methods.Contains(ObfuscationContext.GetKey(assembly, m))).ToList())
                {
                    string oldName = method.Name;
                    string declaringType = method.DeclaringType.FullName;
                    method.Name = string.Format("_{0:x}", counter++);
                    changed.Add(assembly);
                    result.ObfuscatedTypes.Add(assembly.MainModule.Name + ";" + declaringType + "::" + oldName);
                    foreach (var other in all)
                    {
                        foreach (var reference in other.MainModule.GetMemberReferences().OfType<MethodReference>()
                            .Where(r => r.Name == oldName && r.DeclaringType.FullName == declaringType && AssemblyNameOf(r.DeclaringType) == assembly.Name.Name))
                        {
                            reference.Name = method.Name;
                            changed.Add(other);
                        }
                    }
                }
            }
            foreach (var assembly in all)
            {
                foreach (var type in assembly.MainModule.GetTypes()
                    .Where(t => obfuscation.Types.Contains(ObfuscationContext.GetKey(assembly, t))).ToList())
                {
                    string oldName = type.Name;
                    string oldFullName = type.FullName;
                    // Only the name changes; the namespace is kept.
                    type.Name = string.Format("_{0:x}", counter++);
                    changed.Add(assembly);
                    result.ObfuscatedTypes.Add(assembly.MainModule.Name + ";" + oldFullName);
                    foreach (var other in all)
                    {
                        foreach (var reference in other.MainModule.GetTypeReferences()
                            .Where(r => r.FullName == oldFullName && AssemblyNameOf(r) == assembly.Name.Name))
                        {
                            reference.Name = type.Name;
                            changed.Add(other);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gives each assembly chosen for signing its key's public key and the assemblies that
        /// reference it the new public key token; returns the assemblies to sign once written.
        /// </summary>
        private static List<KeyValuePair<AssemblyWithPath, string>> PrepareSigning(SigningContext signing, List<AssemblyWithPath> assemblies, HashSet<AssemblyDefinition> changed, OptimizationResult result)
        {
            var toSign = new List<KeyValuePair<AssemblyWithPath, string>>();
            foreach (var details in signing.SigningDetails)
            {
                if (!details.EnableSigning)
                {
                    // A row left unsigned is listed as "N/A;name" and skipped.
                    result.SignedAssemblies.Add("N/A;" + details.AssemblyName);
                    continue;
                }
                // Every key is checked before any assembly is changed, and the first missing or
                // absent one stops the run.
                if (string.IsNullOrEmpty(details.SnkFilePath))
                    throw new OptimizationException(OptimizationException.ErrorCode.AssemblySnkMissing, details.AssemblyName, null);
                if (!File.Exists(details.SnkFilePath))
                    throw new OptimizationException(OptimizationException.ErrorCode.SnkDoesNotExist, details.SnkFilePath, null);
                var item = assemblies.FirstOrDefault(a => a.AssemblyDefinition.Name.Name == details.AssemblyName);
                // A row naming an assembly not in the package is skipped.
                if (item != null)
                    toSign.Add(new KeyValuePair<AssemblyWithPath, string>(item, details.SnkFilePath));
            }
            // The tool is checked only when there is something to sign.
            if (toSign.Count > 0 && !SigningManager.ValidateSnExe(signing.SnToolPath))
                throw new OptimizationException(OptimizationException.ErrorCode.CannotFindSnTool, signing.SnToolPath, null);

            var manager = new SigningManager(new SigningOptions { SnToolPath = signing.SnToolPath });
            foreach (var item in toSign)
            {
                var name = item.Key.AssemblyDefinition.Name;
                name.PublicKey = manager.GetPublicKey(item.Value);
                changed.Add(item.Key.AssemblyDefinition);
                foreach (var other in assemblies.Select(a => a.AssemblyDefinition))
                {
                    foreach (var reference in other.MainModule.AssemblyReferences.Where(r => r.Name == name.Name))
                    {
                        // The token is taken from the public key just set; references are matched
                        // by simple name only.
                        reference.PublicKeyToken = name.PublicKeyToken;
                        changed.Add(other);
                    }
                }
                result.SignedAssemblies.Add(item.Value + ";" + name.Name);
            }
            return toSign;
        }

        /// <summary>
        /// A definition gives its own assembly, a reference its assembly scope; any other scope,
        /// such as a module, gives null, which matches no name.
        /// </summary>
        private static string AssemblyNameOf(TypeReference type)
        {
            var definition = type as TypeDefinition;
            if (definition != null)
                return definition.Module.Assembly.Name.Name;
            var reference = type.Scope as AssemblyNameReference;
            return reference == null ? null : reference.Name;
        }
    }
}

/*
 * Exercises the optimizer end to end on a package built by TestPackage: unpacking and repacking
 * the archive, dependency analysis over assemblies and XAML resources, pruning and renaming, and
 * the licensing checks. Each test builds its own package in a using block, so the package is
 * disposed when the test ends. The optimizer tests call Analyze first, because Optimize,
 * OptimizeUI and the node lookups all work on the context it returns and the files it extracted.
 * CleanUp then removes the optimizer's temporary store.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using C1.Silverlight.XapOptimizer;
using C1.Silverlight.XapOptimizer.Analysis;
using C1.Silverlight.XapOptimizer.Exceptions;
using C1.Silverlight.XapOptimizer.Licensing;
using C1.Silverlight.XapOptimizer.UI;
using Mono.Cecil;
using Xunit;

namespace XapOptimizer.Tests
{
    public class EngineTests
    {
        [Fact]
        public void ExtractAndCompressRepackTheParts()
        {
            using (var package = new TestPackage())
            {
                var helper = new XapFileHelper(package.XapPath);
                helper.Extract();
                // Assert.Equal on sequences also compares order, so the manifest must list the
                // parts exactly as App, Lib, System.
                Assert.Equal(new[] { "App.dll", "Lib.dll", "System.dll" }, helper.Manifest.AssemblyParts.Select(p => p.Source));

                var output = Path.Combine(package.Folder, "Out.xap");
                // Compress returns the size of the archive it wrote, which must equal the file's
                // length on disk.
                long size = helper.Compress(output);
                Assert.Equal(new FileInfo(output).Length, size);
                using (var zip = ZipFile.OpenRead(output))
                    Assert.Contains(zip.Entries, e => e.FullName == "AppManifest.xaml");

                // The output folder does not exist, so the file cannot be opened. Assert.Throws
                // needs exactly FileException, so a plain IO exception escaping here fails the
                // test.
                var unwritable = Assert.Throws<FileException>(() => helper.Compress(Path.Combine(package.Folder, "missing", "Out.xap")));
                Assert.Equal(FileException.ErrorCode.CannotOpenOutputFile, unwritable.Code);

                // Clean must delete the whole temporary store that Extract filled, not just its
                // contents.
                helper.Clean();
                Assert.False(Directory.Exists(helper.TemporaryStore));
            }
        }

        [Fact]
        public void AnalyzeFindsAssembliesNodesLinksAndWhatMustRemain()
        {
            using (var package = new TestPackage())
            {
                var optimizer = new XapOptimizerUI(package.XapPath);
                int lastProgress = -1;
                // Only the last reported percentage is kept, and the run must finish at 100.
                optimizer.ProgressChanged += (s, e) => lastProgress = e.ProgressPercentage;
                var context = optimizer.Analyze();

                Assert.Equal(100, lastProgress);
                Assert.Equal("App", context.ApplicationAssembly.Name.Name);
                // Lib is the only assembly the analysis may change; System is analysed but left
                // untouched.
                Assert.Equal(new[] { "Lib" }, context.OptimizableAssemblies.Select(a => a.Name.Name));
                Assert.Equal(new[] { "System" }, context.NonOptimizableAssemblies.Select(a => a.Name.Name));
                Assert.Contains(context.ReflectionSources, m => m.Name == "CreateByName");

                // UsedControl's node links to Helper, and both are marked to remain, while
                // UnusedType, with nothing keeping it, is not.
                var used = Node(context, "UsedControl");
                Assert.Contains(Node(context, "Helper"), used.ChildNodes);
                Assert.True(used.RemainOnOptimization);
                Assert.True(Node(context, "Helper").RemainOnOptimization);
                Assert.False(Node(context, "UnusedType").RemainOnOptimization);

                // The implicit style is the XAML node whose TargetType is UsedControl. It hangs
                // under the control's node, so keeping the control keeps the style and, through
                // it, UsedBrush, while UnusedStyle stays unmarked.
                var implicitStyle = context.XamlDependencyNodes.Single(n => n.TargetType != null && n.TargetType.Name == "UsedControl");
                Assert.Contains(implicitStyle, used.ChildNodes);
                Assert.Equal("Style [Lib.UsedControl]", implicitStyle.ToString());
                Assert.Contains(context.GetByKey("UsedBrush").Single(), implicitStyle.ChildNodes);
                Assert.True(context.GetByKey("UsedBrush").Single().RemainOnOptimization);
                Assert.False(context.GetByKey("UnusedStyle").Single().RemainOnOptimization);
                // GetXamlContentFromNode must return the same element the node was built from.
                Assert.Equal(implicitStyle.Element, DependencyHelper.GetXamlContentFromNode(implicitStyle));
                optimizer.CleanUp();
            }
        }

        [Fact]
        public void OptimizeBehindTheLicencePrunesObfuscatesAndShrinks()
        {
            using (var package = new TestPackage())
            {
                var optimizer = new XapOptimizerUI(package.XapPath);
                var context = optimizer.Analyze();
                // Forces PinnedType to be kept, whatever the analysis decided, so it must survive
                // pruning below.
                DependencyHelper.SetRemainOnOptimization(Node(context, "PinnedType"));
                var obfuscation = new ObfuscationContext { EnableObfuscation = true };
                // Types are given as assembly;full type name, while the result reports them as
                // file name;full type name.
                obfuscation.Types.Add("Lib;Lib.UsedControl");

                // Calls OptimizeUI directly, below the licence check that Optimize makes (see
                // OptimizeRefusesWithoutLicence).
                var result = DependencyHelper.OptimizeUI(context, obfuscation, new SigningContext(), optimizer._assemblies, new ProgressHelper());
                long after = optimizer.xapHelper.Compress(Path.Combine(package.Folder, "Out.xap"));

                Assert.True(after < new FileInfo(package.XapPath).Length);
                Assert.Equal(new[] { "Lib.dll;Lib.UnusedType" }, result.TypesRemoved);
                Assert.Equal(2, result.ResourcesRemoved.Count);
                Assert.Equal(new[] { "Lib.dll;Lib.UsedControl" }, result.ObfuscatedTypes);

                var folder = Path.Combine(optimizer.TemporaryStore, "XAP");
                var lib = AssemblyDefinition.ReadAssembly(Path.Combine(folder, "Lib.dll"));
                var names = lib.MainModule.Types.Select(t => t.Name).ToList();
                Assert.Contains("Helper", names);
                Assert.Contains("PinnedType", names);
                Assert.DoesNotContain("UnusedType", names);
                // UsedControl is gone under that name because it was renamed, and App.dll must no
                // longer refer to it by the old name either.
                Assert.DoesNotContain("UsedControl", names);
                var app = AssemblyDefinition.ReadAssembly(Path.Combine(folder, "App.dll"));
                Assert.DoesNotContain(app.MainModule.GetTypeReferences(), t => t.Name == "UsedControl");

                // Lib's single XAML resource must keep two elements after pruning, with
                // UnusedStyle removed.
                var xaml = (XElement)ResourceAdapter.CreateResourceAdapterCollection(lib).Single(r => r.IsXaml).GetResourceData();
                Assert.Equal(2, xaml.Elements().Count());
                Assert.DoesNotContain("UnusedStyle", xaml.ToString());
                optimizer.CleanUp();
            }
        }

        [Fact]
        public void OptimizeRefusesWithoutLicence()
        {
            using (var package = new TestPackage())
            {
                var optimizer = new XapOptimizerUI(package.XapPath);
                var context = optimizer.Analyze();
                string backup;
                // Without a licence, Optimize must throw before doing any work, but listing the
                // assemblies that can be renamed still works and excludes System.
                Assert.Throws<XapOptimizerMissingLicenseException>(() => optimizer.Optimize(context, new ObfuscationContext(), new SigningContext(), out backup));
                Assert.Equal(new[] { "App", "Lib" }, optimizer.GetObfuscableAssemblies().Select(a => a.Name.Name));
                optimizer.CleanUp();
            }
        }

        [Fact]
        public void LicensingRefuses()
        {
            int daysLeft;
            // With no licence found, the status must be Expired and License null. NeedToNag must
            // be false, and Activate must let its InvalidOperationException through.
            Assert.Equal(C1.Util.Licensing.LicenseStatus.Expired, XapOptimizerLicensing.GetLicense().LicenseStatus);
            Assert.Null(XapOptimizerLicensing.GetLicense().License);
            Assert.False(XapOptimizerLicensing.NeedToNag(out daysLeft));
            Assert.Throws<InvalidOperationException>(() => XapOptimizerLicensing.Activate());
        }

        [Fact]
        public void SetRemainOnOptimizationFollowsCyclesAndIgnoresNull()
        {
            using (var package = new TestPackage())
            {
                var lib = AssemblyDefinition.ReadAssembly(Path.Combine(package.Folder, "parts", "Lib.dll"));
                var a = new TypeDependencyNode(lib.MainModule.GetType("Lib.Helper"));
                var b = new TypeDependencyNode(lib.MainModule.GetType("Lib.UnusedType"));
                // Linking both ways forms a cycle. Marking one node must mark the other and still
                // terminate.
                DependencyNode.Link(a, b);
                DependencyNode.Link(b, a);
                // A null start must be ignored without throwing.
                DependencyHelper.SetRemainOnOptimization(null);
                DependencyHelper.SetRemainOnOptimization(a);
                Assert.True(b.RemainOnOptimization);
            }
        }

        /// <summary>
        /// Single throws if the context holds zero or several type nodes with this simple name, so
        /// each name looked up must be unique in the package.
        /// </summary>
        private static DependencyNode Node(DependencyAnalysisContext context, string name)
        {
            return context.TypeDependencyNodes.Single(n => n.Type.Name == name);
        }
    }
}

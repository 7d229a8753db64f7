/*
 * Checks resource rewriting on a compiled assembly and the keyed configuration collections. The
 * resource test edits the package's copy of Lib.dll, writes it back with Cecil and reads it again,
 * so the edits are checked after a round trip. The collection tests show that adding an element
 * whose key already exists replaces it instead of adding a second one.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using C1.Silverlight.XapOptimizer.Analysis;
using C1.Silverlight.XapOptimizer.Configuration;
using Mono.Cecil;
using Xunit;

namespace XapOptimizer.Tests
{
    public class ResourceAndConfigurationTests
    {
        [Fact]
        public void ResourceAdapterRewritesAndRemovesAnItemOfAResourceSet()
        {
            using (var package = new TestPackage())
            {
                var path = Path.Combine(package.Folder, "parts", "Lib.dll");
                var lib = AssemblyDefinition.ReadAssembly(path);
                var adapters = ResourceAdapter.CreateResourceAdapterCollection(lib);
                Assert.Equal(new[] { "note.txt", "themes/generic.xaml" }, adapters.Select(a => a.Name).OrderBy(n => n));
                var xamlAdapter = adapters.Single(a => a.IsXaml);
                // The XAML sits in a resource set holding several items, so each adapter addresses
                // one item inside a single embedded resource.
                Assert.True(xamlAdapter.IsMultiDataResource);

                // Replaces the whole dictionary with one that holds a single keyed style.
                xamlAdapter.SetResourceData(XElement.Parse("<ResourceDictionary><Style x:Key=\"Only\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" /></ResourceDictionary>"));
                adapters.Single(a => a.Name == "note.txt").Remove();
                // The edits live only in the in-memory assembly until it is written back to the
                // same path.
                lib.Write(path);

                // After rereading, note.txt is gone and the XAML item holds just the one style.
                var reread = ResourceAdapter.CreateResourceAdapterCollection(AssemblyDefinition.ReadAssembly(path));
                var xaml = (XElement)reread.Single().GetResourceData();
                Assert.Equal("themes/generic.xaml", reread.Single().Name);
                Assert.Single(xaml.Elements());
            }
        }

        [Fact]
        public void TypeCollectionAddsReplacesAndRemovesByKey()
        {
            var types = new TypeConfigurationElementCollection();
            types.Add(new TypeConfigurationElement { Namespace = "A.B", Name = "C", Assembly = "D" });
            // The key is namespace.name,assembly (here A.B.C,D), so this add replaces the first
            // and the count stays at 2.
            types.Add(new TypeConfigurationElement { Namespace = "A.B", Name = "C", Assembly = "D" });
            types.Add(new TypeConfigurationElement { Namespace = "A.B", Name = "E", Assembly = "D" });
            Assert.Equal(2, types.Count);
            Assert.Equal("E", types["A.B.E,D"].Name);

            types.Remove(types[0]);
            // Looking up a key that is no longer present returns null rather than throwing.
            Assert.Null(types["A.B.C,D"]);
            types.Remove("A.B.E,D");
            Assert.Empty(types);
        }

        [Fact]
        public void ResourceCollectionAddsReplacesAndRemovesByName()
        {
            var resources = new ResourceConfigurationElementCollection();
            resources.Add(new ResourceConfigurationElement { Name = "a.xaml" });
            // The key is Name, so the second a.xaml replaces the first.
            resources.Add(new ResourceConfigurationElement { Name = "a.xaml" });
            resources.Add(new ResourceConfigurationElement { Name = "b.xaml" });
            Assert.Equal(2, resources.Count);

            // Removes by element, then by index; both must work on this collection.
            resources.Remove(resources[0]);
            resources.RemoveAt(0);
            Assert.Empty(resources);
        }
    }
}

/*
 * Writes a test package to a fresh temp folder. Mono.Cecil builds the App, Lib and System
 * assemblies in memory and writes each into a parts subfolder, next to an AppManifest.xaml, and
 * that folder is then zipped into Test.xap. All the work happens in the constructor, so Folder and
 * XapPath are ready once it returns, and Dispose removes everything.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Resources;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace XapOptimizer.Tests
{
    /// <summary>
    /// Builds a small package: App (an Application that uses Lib.UsedControl and calls
    /// Activator.CreateInstance), Lib (used in part, with XAML styles in Lib.g.resources) and
    /// System (a runtime assembly, never optimizable).
    /// </summary>
    public sealed class TestPackage : IDisposable
    {
        /// <summary>
        /// The UsedControl style points at the UsedBrush key through StaticResource, while nothing
        /// here refers to UnusedStyle.
        /// </summary>
        public const string GenericXaml =
            "<ResourceDictionary xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:local=\"clr-namespace:Lib;assembly=Lib\">" +
            "<Style x:Key=\"UsedBrush\" TargetType=\"Border\" />" +
            "<Style TargetType=\"{x:Type local:UsedControl}\"><Setter Property=\"Tag\" Value=\"{StaticResource UsedBrush}\" /></Style>" +
            "<Style TargetType=\"local:UnusedType\" />" +
            "<Style x:Key=\"UnusedStyle\" TargetType=\"Border\" />" +
            "</ResourceDictionary>";

        public string Folder { get; private set; }
        public string XapPath { get; private set; }

        public TestPackage()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each instance gets its own
            // folder and concurrent tests do not share files.
            Folder = Path.Combine(Path.GetTempPath(), "xaptest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            var parts = Path.Combine(Folder, "parts");
            Directory.CreateDirectory(parts);

            var lib = Create("Lib");
            var helper = AddType(lib, "Lib", "Helper", lib.MainModule.TypeSystem.Object);
            var used = AddType(lib, "Lib", "UsedControl", lib.MainModule.TypeSystem.Object);
            // This private field is the only reference to Helper, so Helper is reached only
            // through UsedControl.
            used.Fields.Add(new FieldDefinition("helper", FieldAttributes.Private, helper));
            var unused = AddType(lib, "Lib", "UnusedType", lib.MainModule.TypeSystem.Object);
            // Forty empty methods, Unused0 through Unused39, make UnusedType noticeably larger
            // than the other types.
            for (int i = 0; i < 40; i++)
                AddMethod(unused, "Unused" + i);
            // Nothing in App or in the XAML refers to PinnedType.
            AddType(lib, "Lib", "PinnedType", lib.MainModule.TypeSystem.Object);
            var resources = new MemoryStream();
            var writer = new ResourceWriter(resources);
            // Passing a stream makes the writer store the XAML as a stream resource, while
            // note.txt below is stored as a string.
            writer.AddResource("themes/generic.xaml", new MemoryStream(Encoding.UTF8.GetBytes(GenericXaml)));
            writer.AddResource("note.txt", "kept");
            // Generate must run before ToArray, or the resource bytes are not yet in the
            // MemoryStream.
            writer.Generate();
            lib.MainModule.Resources.Add(new EmbeddedResource("Lib.g.resources", ManifestResourceAttributes.Public, resources.ToArray()));
            lib.Write(Path.Combine(parts, "Lib.dll"));

            var app = Create("App");
            var appModule = app.MainModule;
            var application = new TypeReference("System.Windows", "Application", appModule, new AssemblyNameReference("System.Windows", new Version(2, 0, 5, 0)));
            var appType = AddType(app, "App", "App", appModule.Import(application));
            // This field is App's only reference into Lib.
            appType.Fields.Add(new FieldDefinition("control", FieldAttributes.Private, appModule.Import(used)));
            var create = AddMethod(appType, "CreateByName");
            var activator = new TypeReference("System", "Activator", appModule, appModule.TypeSystem.Corlib);
            var createInstance = new MethodReference("CreateInstance", appModule.TypeSystem.Object, activator);
            createInstance.Parameters.Add(new ParameterDefinition(new TypeReference("System", "Type", appModule, appModule.TypeSystem.Corlib)));
            // Inserting at positions 0 to 2 places these instructions before the Ret that
            // AddMethod added, giving ldnull, call, pop, ret. The pop discards the returned object
            // so the stack is empty at ret.
            create.Body.Instructions.Insert(0, Instruction.Create(OpCodes.Ldnull));
            create.Body.Instructions.Insert(1, Instruction.Create(OpCodes.Call, createInstance));
            create.Body.Instructions.Insert(2, Instruction.Create(OpCodes.Pop));
            app.Write(Path.Combine(parts, "App.dll"));

            Create("System").Write(Path.Combine(parts, "System.dll"));

            File.WriteAllText(Path.Combine(parts, "AppManifest.xaml"),
                "<Deployment xmlns=\"http://schemas.microsoft.com/client/2007/deployment\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" EntryPointAssembly=\"App\" EntryPointType=\"App.App\">" +
                "<Deployment.Parts><AssemblyPart x:Name=\"App\" Source=\"App.dll\" /><AssemblyPart x:Name=\"Lib\" Source=\"Lib.dll\" />" +
                "<AssemblyPart x:Name=\"System\" Source=\"System.dll\" /></Deployment.Parts></Deployment>");
            // The archive is written beside parts rather than inside it, so it stays out of the
            // directory being zipped.
            XapPath = Path.Combine(Folder, "Test.xap");
            ZipFile.CreateFromDirectory(parts, XapPath);
        }

        private static AssemblyDefinition Create(string name)
        {
            return AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(name, new Version(1, 0, 0, 0)), name + ".dll", ModuleKind.Dll);
        }

        private static TypeDefinition AddType(AssemblyDefinition assembly, string ns, string name, TypeReference baseType)
        {
            var type = new TypeDefinition(ns, name, TypeAttributes.Public | TypeAttributes.Class, baseType);
            assembly.MainModule.Types.Add(type);
            return type;
        }

        private static MethodDefinition AddMethod(TypeDefinition type, string name)
        {
            // The body holds only Ret, so callers that add code must insert it before that
            // instruction.
            var method = new MethodDefinition(name, MethodAttributes.Public, type.Module.TypeSystem.Void);
            method.Body.Instructions.Add(Instruction.Create(OpCodes.Ret));
            type.Methods.Add(method);
            return method;
        }

        public void Dispose()
        {
            // The recursive delete removes the parts folder and Test.xap together.
            Directory.Delete(Folder, true);
        }
    }
}

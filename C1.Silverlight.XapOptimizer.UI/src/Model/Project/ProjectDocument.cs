using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace C1.Silverlight.XapOptimizer.UI.Model.Project
{
    /// <summary>
    /// The project file (.xoproj): the packages, relative to the project file, the pins, and the
    /// obfuscation and signing choices.
    /// </summary>
    internal static class ProjectDocument
    {
        /// <summary>
        /// Null pins are skipped, and a pin with no Assembly gets no Assembly attribute, because
        /// XElement drops null content. A row with no key file is written as Key="", so Read gives
        /// that row an empty string rather than null.
        /// </summary>
        public static void Write(XapOptimizerProject project, string projectFile)
        {
            var root = new XElement("XapOptimizerProject",
                new XElement("InputXap", project.Optimizer.XapFilePath.ToRelativePath(projectFile)),
                new XElement("OutputXap", project.Optimizer.OutputXapFilePath.ToRelativePath(projectFile)),
                project.PinnedNodes.Where(p => p != null).Select(p => new XElement("Pin",
                    new XAttribute("Kind", p.GetType().Name), p.Assembly == null ? null : new XAttribute("Assembly", p.Assembly), new XAttribute("Name", p.Name))),
                new XElement("Obfuscation", new XAttribute("Enabled", project.ObfuscationContext.EnableObfuscation),
                    project.ObfuscationContext.Types.Select(t => new XElement("Type", t)),
                    project.ObfuscationContext.Methods.Select(m => new XElement("Method", m))),
                new XElement("Signing", new XAttribute("Enabled", project.SigningContext.EnableSigning),
                    project.SigningContext.SigningDetails.Select(d => new XElement("Assembly",
                        new XAttribute("Name", d.AssemblyName), new XAttribute("Key", d.SnkFilePath ?? string.Empty), new XAttribute("Enabled", d.EnableSigning)))));
            // Overwrites any file already at that path.
            root.Save(projectFile);
        }

        public static XapOptimizerProject Read(string projectFile)
        {
            var root = XElement.Load(projectFile);
            // Stored relative to the project file, so the project and its packages can move
            // together.
            string xapFile = ((string)root.Element("InputXap")).ToAbsolutePath(projectFile);
            // Fails before any project is built, so a missing package leaves no half-loaded
            // project behind.
            if (!File.Exists(xapFile))
                throw new FileNotFoundException("XapFileNotFound", xapFile);

            var project = new XapOptimizerProject(xapFile);
            project.Optimizer.OutputXapFilePath = ((string)root.Element("OutputXap")).ToAbsolutePath(projectFile);
            // The Kind attribute holds a class name such as "NamespacePinnedNode", which Create
            // maps back to that class. Any name it does not know, including a missing Kind,
            // becomes a DependencyPinnedNode.
            project.PinnedNodes.AddRange(root.Elements("Pin").Select(p => PinnedNode.Create((string)p.Attribute("Kind"), (string)p.Attribute("Assembly"), (string)p.Attribute("Name"))));

            var obfuscation = root.Element("Obfuscation");
            // The explicit bool conversion of XAttribute needs the attribute to be there, so a
            // file without Enabled fails to load here.
            project.ObfuscationContext.EnableObfuscation = (bool)obfuscation.Attribute("Enabled");
            project.ObfuscationContext.Types.AddRange(obfuscation.Elements("Type").Select(t => t.Value));
            project.ObfuscationContext.Methods.AddRange(obfuscation.Elements("Method").Select(m => m.Value));

            // Rows are restored only with signing on: the signing tab makes them anew otherwise.
            var signing = root.Element("Signing");
            // The rows are read only when signing is on, so rows saved while it was off are
            // dropped on load.
            project.SigningContext.EnableSigning = (bool)signing.Attribute("Enabled");
            if (project.SigningContext.EnableSigning)
            {
                foreach (var row in signing.Elements("Assembly"))
                {
                    project.SigningContext.SigningDetails.Add(new SigningDetails
                    {
                        AssemblyName = (string)row.Attribute("Name"),
                        SnkFilePath = (string)row.Attribute("Key"),
                        EnableSigning = (bool)row.Attribute("Enabled")
                    });
                }
            }
            return project;
        }
    }
}

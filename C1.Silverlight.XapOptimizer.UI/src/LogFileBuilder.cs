/*
 * Builds an HTML report of one optimization run and writes it next to the output XAP. The
 * constructor takes the input, output and backup paths and the OptimizationResult. SaveLogFile
 * calls GetLogElement, which loads an XHTML template embedded in the assembly, puts localized text
 * into its labels, and puts the date, sizes and paths into its value spans. It then appends rows
 * to three tables, taken from three content builders; two of them group "assembly;name" entries by
 * assembly through CreateAssemblyLogElement. Nothing is written to disk until the whole element
 * has been built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using C1.Silverlight.XapOptimizer.Exceptions;

namespace C1.Silverlight.XapOptimizer.UI
{
    internal class LogFileBuilder
    {
        private const int Kbyte = 1024;

        public OptimizationResult OptimizationResult { get; private set; }
        public string XapFilePath { get; private set; }
        public string OutputXapFilePath { get; private set; }
        public string XapFileBackupPath { get; private set; }
        /// <summary>
        /// Derived from the output path by appending ".html", e.g. "out.xap" gives "out.xap.html".
        /// </summary>
        public string LogFilePath
        {
            get { return this.OutputXapFilePath + ".html"; }
        }

        /// <summary>
        /// Uses integer division, so the remainder is dropped: 1536 bytes gives "1 kb" and anything
        /// under 1024 gives "0 kb". "N0" adds the current culture's group separators, e.g. 2097152
        /// bytes gives 2048, shown as "2,048 kb" under an English culture.
        /// </summary>
        public static string Format(long numberInBytes)
        {
            return (numberInBytes / Kbyte).ToString("N0") + " kb";
        }

        public LogFileBuilder(string xapFile,
                              string outputXapFile,
                              string xapFileBackup,
                              OptimizationResult result)
        {
            this.XapFilePath = xapFile;
            this.OutputXapFilePath = outputXapFile;
            this.XapFileBackupPath = xapFileBackup;
            this.OptimizationResult = result;
        }

        /// <summary>
        /// Builds the whole document first, then creates or truncates the log file and writes it as
        /// UTF-16 (Encoding.Unicode).
        /// </summary>
        public void SaveLogFile()
        {
            try
            {
                var element = GetLogElement();
                using (var stream = File.Create(this.LogFilePath))
                using (var sw = new StreamWriter(stream, System.Text.Encoding.Unicode))
                {
                    sw.WriteLine(element.ToString());
                }
            }
            catch (Exception e)
            {
                // Every failure in the try block surfaces as an ApplicationException wrapping a
                // FileAccessError FileException for the log path, including a template element
                // that cannot be found.
                throw new ApplicationException("error writing log file", new FileException(FileException.ErrorCode.FileAccessError, this.LogFilePath, e));
            }
        }

        /// <summary>
        /// The template is the manifest resource named after this class's namespace plus
        /// ".OptimizationDetailsTemplate.htm", and it must parse as XML. Each lookup below ends in
        /// First(), so a template lacking any expected element makes this method throw
        /// InvalidOperationException.
        /// </summary>
        private XElement GetLogElement() 
        {
            var templateStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(LogFileBuilder).Namespace + ".OptimizationDetailsTemplate.htm");
            XElement xdoc;
            using (var sr = new StreamReader(templateStream))
            {
                xdoc = XElement.Load(sr);
            }

            // head and body are matched by local name only, so the XHTML namespace on the template
            // does not affect the lookup; only direct children of the root are searched.
            var head = xdoc.Elements().Where(e => e.Name.LocalName == "head").First();
            XElement metaContentLanguage;
            // The Content-Language meta tag is optional: any exception while building or inserting
            // it is swallowed, and the log is produced without it. AddFirst places it ahead of the
            // head's existing children.
            try
            {
                metaContentLanguage = new XElement(XName.Get("META", "http://www.w3.org/1999/xhtml"),
                                                   new XAttribute("HTTP-EQUIV", "Content-Language"),
                                                   new XAttribute("CONTENT", Properties.Resources.LOG_LANG_META));
                head.AddFirst(metaContentLanguage);
            }
            catch
            { }

            var body = xdoc.Elements().Where(e => e.Name.LocalName == "body").First();
            // Labels must be direct children of body and are found by their id attribute.
            var summaryTitle = body.Elements().Where(e => e.HasAttributes && e.Attribute("id").Value == "sumary_title").First();
            var datetime    = body.Elements().Where(e => e.HasAttributes && e.Attribute("id").Value == "label_datetime").First();
            var sizeBefore  = body.Elements().Where(e => e.HasAttributes && e.Attribute("id").Value == "label_sizeBefore").First();
            var sizeAfter   = body.Elements().Where(e => e.HasAttributes && e.Attribute("id").Value == "label_sizeAfter").First();
            var backupXap   = body.Elements().Where(e => e.HasAttributes && e.Attribute("id").Value == "label_backupXap").First();


            // RemoveAll clears attributes as well as content, so each label loses its id and other
            // template attributes before the localized text is added.
            summaryTitle.RemoveAll();
            summaryTitle.Add(Properties.Resources.LOG_LABEL_TITLE);
            datetime.RemoveAll();
            datetime.Add(Properties.Resources.LOG_LABEL_DATETIME);
            sizeBefore.RemoveAll();
            sizeBefore.Add(Properties.Resources.LOG_LABEL_XAPBEFORE);
            sizeAfter.RemoveAll();
            sizeAfter.Add(Properties.Resources.LOG_LABEL_XAPAFTER);
            backupXap.RemoveAll();
            backupXap.Add(Properties.Resources.LOG_LABEL_BACKUP);


            // Value spans have ids of their own; their existing template content is kept and each
            // value is appended after it.
            var dateTimeValue       = body.Elements().Where(e => e.Name.LocalName == "span" && e.HasAttributes && e.Attribute("id").Value == "datetime"  ).First();
            var sizeBeforeValue     = body.Elements().Where(e => e.Name.LocalName == "span" && e.HasAttributes && e.Attribute("id").Value == "sizeBefore").First();
            var inputXap            = body.Elements().Where(e => e.Name.LocalName == "span" && e.HasAttributes && e.Attribute("id").Value == "inputXap"    ).First();
            var sizeAfterValue      = body.Elements().Where(e => e.Name.LocalName == "span" && e.HasAttributes && e.Attribute("id").Value == "sizeAfter" ).First();
            var outputXap           = body.Elements().Where(e => e.Name.LocalName == "span" && e.HasAttributes && e.Attribute("id").Value == "outputXap"   ).First();
            var backupXapValue      = body.Elements().Where(e => e.Name.LocalName == "span" && e.HasAttributes && e.Attribute("id").Value == "backupXap"   ).First();

            dateTimeValue.Add(DateTime.Now.ToString());
            sizeBeforeValue.Add(Format(this.OptimizationResult.XapSizeBefore));
            // Paths are shown in square brackets after a leading space.
            inputXap.Add(string.Format(" [{0}]", this.XapFilePath));
            sizeAfterValue.Add(Format(this.OptimizationResult.XapSizeAfter));
            outputXap.Add(string.Format(" [{0}]", this.OutputXapFilePath));
            // A null or empty backup path shows the localized NO_BACKUP text in place of a path.
            if (string.IsNullOrEmpty(this.XapFileBackupPath))
            {
                backupXapValue.Add(Properties.Resources.NO_BACKUP);
            }
            else
            {
                backupXapValue.Add(string.Format(" [{0}] ", this.XapFileBackupPath));
            }
            
            // These are deferred queries; each First() below runs the filter again over body's
            // children.
            var pruningTable        = body.Elements().Where(e => e.Name.LocalName == "table" && e.Attribute("id").Value == "pruningTable"   );
            var obfuscationTable    = body.Elements().Where(e => e.Name.LocalName == "table" && e.Attribute("id").Value == "obfuscationTable");
            var signingTable        = body.Elements().Where(e => e.Name.LocalName == "table" && e.Attribute("id").Value == "signingTable"    );

            // Headers may sit anywhere inside their table, so all descendants are searched, and
            // elements without an id are skipped.
            var pruningHeader       = pruningTable.First().Descendants().Where(e => e.HasAttributes && e.Attribute("id") != null && e.Attribute("id").Value == "pruningTable_header").First();
            var obfuscationHeader   = obfuscationTable.First().Descendants().Where(e => e.HasAttributes && e.Attribute("id") != null && e.Attribute("id").Value == "obfuscationTable_header").First();
            var signingHeader       = signingTable.First().Descendants().Where(e => e.HasAttributes && e.Attribute("id") != null && e.Attribute("id").Value == "signingTable_header").First();

            // RemoveNodes, unlike RemoveAll above, keeps the header's attributes and replaces only
            // its content.
            pruningHeader.RemoveNodes();
            pruningHeader.Add(Properties.Resources.LOG_PRUNED_TABLE_HEADER);
            obfuscationHeader.RemoveNodes();
            obfuscationHeader.Add(Properties.Resources.LOG_OBFUSCATED_TABLE_HEADER);
            signingHeader.RemoveNodes();
            signingHeader.Add(Properties.Resources.LOG_SIGNED_HEADER);

            // Each builder returns a wrapper element; only its child tr elements are added to the
            // table, so the wrapper name never reaches the HTML.
            pruningTable.First().Add(GetPruningContent().Elements());
            obfuscationTable.First().Add(GetObfuscationContent().Elements());
            signingTable.First().Add(GetSigningContent().Elements());

            return xdoc;
        }

        /// <summary>
        /// Removed types and removed resources share one table. Each entry is split at its first
        /// ';', e.g. "A.dll;N.T" gives assembly "A.dll" and name "N.T". An entry with no ';' makes
        /// Substring throw ArgumentOutOfRangeException when the query runs.
        /// </summary>
        private XElement GetPruningContent()
        {
            XElement container = new XElement("PruningContainer");
            
            // pruned ITEMS
            var prunedItems = new List<string>();
            prunedItems.AddRange(this.OptimizationResult.TypesRemoved);
            prunedItems.AddRange(this.OptimizationResult.ResourcesRemoved);

            var splittedPrunedItems = from t in prunedItems
                                        select new
                                        {
                                            Assembly = t.Substring(0, t.IndexOf(';')),
                                            Name = t.Substring(t.IndexOf(';') + 1)
                                        };
            // Assemblies are taken in order of first appearance, and each one gets a single
            // collapsible group holding its entries.
            foreach (var asm in (from a in splittedPrunedItems select a.Assembly).Distinct())
            {
                var assemblyElements = from e in splittedPrunedItems
                                       where e.Assembly == asm
                                       select e.Name;

                var assemblyLogElem = CreateAssemblyLogElement(asm, assemblyElements);

                container.Add(assemblyLogElem.Elements());
            }
            return container;
        }

        /// <summary>
        /// Same per-assembly grouping as GetPruningContent, applied to the one type list this table
        /// reports.
        /// </summary>
        private XElement GetObfuscationContent()
        {
            var container = new XElement("ObfuscationContainer");

            // obfuscated ITEMS
            var obfuscatedItems = this.OptimizationResult.ObfuscatedTypes;

            var splittedObfuscatedItems = from t in obfuscatedItems
                                      select new
                                      {
                                          Assembly = t.Substring(0, t.IndexOf(';')),
                                          Name = t.Substring(t.IndexOf(';') + 1)
                                      };
            foreach (var asm in (from a in splittedObfuscatedItems select a.Assembly).Distinct())
            {
                var assemblyElements = from e in splittedObfuscatedItems
                                       where e.Assembly == asm
                                       select e.Name;

                var assemblyLogElem = CreateAssemblyLogElement(asm, assemblyElements);

                container.Add(assemblyLogElem.Elements());
            }
            return container;
        }

        /// <summary>
        /// Each entry is split on every ';'. Segment 1 fills the first cell and segment 0 the
        /// second, with a literal "N/A" replaced by localized text. Further segments are ignored,
        /// and an entry without ';' throws IndexOutOfRangeException.
        /// </summary>
        private XElement GetSigningContent()
        {
            var container = new XElement("SigningContainer");

            foreach (var item in this.OptimizationResult.SignedAssemblies)
            {
                var splittedItem = item.Split(';');

                container.Add(new XElement("tr",
                                new XElement("td", splittedItem[1]),
                                new XElement("td", splittedItem[0] == "N/A"? Properties.Resources.LOG_NOT_AVAILABLE : splittedItem[0])));
            }
            
            return container;
        }

        /// <summary>
        /// Emits two rows: a clickable row showing "name (count)", e.g. "A.dll (3)", and a row
        /// holding a hidden div with the entries as a list. The onclick handler passes the div's id
        /// to showHideElement. A new GUID per call keeps these ids unique across all three tables.
        /// childElements is enumerated twice, once for Count and once for the list.
        /// </summary>
        private XElement CreateAssemblyLogElement(string assemblyName, IEnumerable<string> childElements)
        {
            var guid = Guid.NewGuid().ToString();

            var tr = new XElement("tr",
                                new XAttribute("class", "expandableTR"),
                                new XAttribute("onmouseover", "trExpandableOver(this)"),
                                new XAttribute("onmouseout", "trExpandableOut(this)"),
                                new XAttribute("onclick", string.Format("showHideElement('{0}')", guid)),
                                new XElement("td", string.Format("{0} ({1})", assemblyName, childElements.Count()))
                                );

            var ul = new XElement("ul");
            var container = new XElement("tr",
                new XElement("td",
                    new XElement("div",
                                new XAttribute("id", guid),
                                new XAttribute("style", "display:none"),
                                ul)));

            foreach (var element in childElements)
            {
                ul.Add(new XElement("li", element.RemoveIllegalXmlChars()));
            }
            
            // Callers keep this wrapper's two rows and discard the wrapper itself.
            return new XElement("Container", tr, container);
        }
    }
}

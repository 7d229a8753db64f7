using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using C1.C1Zip;
using System.IO;
using System.Threading;
using C1.Silverlight.XapOptimizer.Exceptions;

namespace C1.Silverlight.XapOptimizer
{
    /// <summary>
    /// Provides helper methods to extract and compress xap file
    /// </summary>
    public class XapFileHelper
    {
        #region Manifest and assembly parts

        public class XapManifest
        {
            #region Fields

            private String entryPointAssembly;
            private String entryPointType;

            #endregion

            #region Properties

            public String EntryPointAssembly
            {
                get { return entryPointAssembly; }
            }

            public String EntryPointType
            {
                get { return entryPointType; }
            }

            public IList<AssemblyPart> AssemblyParts
            {
                get { return assemblyParts; }
            }

            private IList<AssemblyPart> assemblyParts = new List<AssemblyPart>();

            #endregion

            #region Constructors

            public XapManifest(string manifestPath)
            {
                // DTDs are ignored and no external resolver is used while the manifest is read.
                XmlReaderSettings settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Ignore,
                    XmlResolver = null
                };
                XElement root;
                using (XmlReader reader = XmlReader.Create(manifestPath, settings))
                {
                    root = XElement.Load(reader);
                }
                // Takes the grandchildren of the root that carry an x:Name attribute. Each of
                // these must also have a Source attribute, or reading its Value throws.
                IEnumerable<AssemblyPart> parts = from part in root.Elements().Elements()
                           where part.Attribute(XName.Get("Name", "http://schemas.microsoft.com/winfx/2006/xaml")) != null
                           select new AssemblyPart(
                               part.Attribute(XName.Get("Name", "http://schemas.microsoft.com/winfx/2006/xaml")).Value,
                               part.Attribute(XName.Get("Source")).Value
                               );

                foreach (AssemblyPart part in parts)
                {
                    this.AssemblyParts.Add(part);
                }
            }

            #endregion
        }

        /// <summary>
        /// Pairs the x:Name of a manifest assembly entry with its Source path inside the package.
        /// </summary>
        public class AssemblyPart
        {
            #region Fields

            private String name;
            private String source;

            #endregion

            #region Properties

            public String Name
            {
                get { return name; }
            }

            public String Source
            {
                get { return source; }
            }

            #endregion

            #region Constructors

            public AssemblyPart(String name, String source)
            {
                this.name = name;
                this.source = source;
            }

            #endregion
        }

        #endregion

        #region Fields

        private FileInfo fileInfo;
        private XapManifest manifest;
        #endregion

        #region Properties

        /// <summary>
        /// Gets the file name of the input file
        /// </summary>
        public String XapFileName
        {
            get { return fileInfo.Name; }
        }

        /// <summary>
        /// Gets the full file path of the input file
        /// </summary>
        public String XapFilePath
        {
            get { return fileInfo.FullName; }
        }

        /// <summary>
        /// Gets the directory path of the input file
        /// </summary>
        public String XapDirectoryPath
        {
            get { return fileInfo.DirectoryName; }
        }

        /// <summary>
        /// Gets the size of input file
        /// </summary>
        public long Size
        {
            get { return fileInfo.Length; }
        }

        /// <summary>
        /// Gets the manifest of input xap package
        /// </summary>
        public XapManifest Manifest
        {
            get { return manifest; }
        }

        /// <summary>
        /// Gets the path of the temporary folder for extraction
        /// </summary>
        public string TemporaryStore
        {
            get;
            private set;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="XapFileHelper"/> for a particular xap file.
        /// </summary>
        /// <param name="xapFile">
        /// The path of xap file.
        /// </param>
        public XapFileHelper(String xapFile)
        {
            fileInfo = new FileInfo(xapFile);
            // A new GUID folder for each instance keeps separate runs from sharing extracted
            // files.
            this.TemporaryStore = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XapOptimizer", Guid.NewGuid().ToString());
        }

        #endregion

        #region Methods for extracting

        /// <summary>
        /// Extracts all known formats which are supported  by C1Zip to the temporary folder
        /// </summary>
        public void Extract()
        {
            Extract(true);
        }

        /// <summary>
        /// Extracts all known formats which are supported  by C1Zip to the temporary storage
        /// </summary>
        public void Extract(bool copyInputFile)
        {
            // Returns without error if the folder already exists.
            Directory.CreateDirectory(TemporaryStore);
            string localFile = Path.Combine(TemporaryStore, fileInfo.Name);

            // When false, the copy made by an earlier call must already be in the temporary store.
            if (copyInputFile)
            {
                File.Copy(fileInfo.FullName, localFile, true);
            }

            // Open a zip file
            using (C1ZipFile zip = new C1ZipFile(localFile))
            {
                // Extract a folder (without subdirectory)
                zip.Entries.ExtractFolder(Path.Combine(TemporaryStore, "XAP"));
            }

            // Reading AppManifestXaml file to get the entrypoint assemlby name.
            manifest = new XapManifest(Path.Combine(this.TemporaryStore, "XAP", "AppManifest.xaml"));
        }

        #endregion

        #region Methods for compressing

        /// <summary>
        /// Compresses data from the temporary storage in input xap file (overwrites the input file)
        /// </summary>
        public long Compress()
        {
            return Compress(fileInfo.FullName);
        }

        /// <summary>
        /// Zips all files in the temporary storage and redeploys them in the XAP file
        /// </summary>
        public long Compress(String outputFile)
        {
            try
            {
                // The second argument creates a new archive, replacing any file already at
                // outputFile.
                using (var zip = new C1ZipFile(outputFile, true))
                {
                    zip.CompressionLevel = CompressionLevelEnum.Highest;

                    DirectoryInfo folder = new DirectoryInfo(Path.Combine(TemporaryStore, "XAP"));
                    // Adds the whole unpacked XAP folder, including changes made to its files since
                    // extraction.
                    zip.Entries.AddFolder(folder.FullName);
                }
                Thread.Sleep(1500);
                return new FileInfo(outputFile).Length;
            }
            catch (Exception ex)
            {
                throw new FileException(FileException.ErrorCode.CannotOpenOutputFile, outputFile, ex);
            }
        }

        #endregion

        #region Cleanning temporary folder

        /// <summary>
        /// Cleans all temporary files which are created by optimization process.
        /// </summary>
        public void Clean()
        {
            // Recursive, so it removes everything under the temporary store, including the local
            // package copy.
            Directory.Delete(TemporaryStore, true);
        }

        #endregion
    }
}

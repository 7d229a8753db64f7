// Stand-in for the maker's zip library (C1.C1Zip): only the members XapOptimizer calls, doing
// real zip reading and writing through System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;

namespace C1.C1Zip
{
    public enum CompressionLevelEnum
    {
        Normal,
        Highest
    }

    public class C1ZipFile : IDisposable
    {
        private readonly string _path;

        /// <summary>Opens an existing archive.</summary>
        public C1ZipFile(string path) : this(path, false)
        {
        }

        /// <summary>Opens an archive, or creates a new empty one in place of any file at the path.</summary>
        public C1ZipFile(string path, bool create)
        {
            _path = path;
            if (create)
            {
                using (new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                {
                }
            }
            else if (!File.Exists(path))
            {
                throw new FileNotFoundException("Zip file not found.", path);
            }
            Entries = new C1ZipEntryCollection(this);
            CompressionLevel = CompressionLevelEnum.Normal;
        }

        public C1ZipEntryCollection Entries { get; private set; }

        public CompressionLevelEnum CompressionLevel { get; set; }

        internal string FileName { get { return _path; } }

        public void Dispose()
        {
        }
    }

    public class C1ZipEntryCollection
    {
        private readonly C1ZipFile _zip;

        internal C1ZipEntryCollection(C1ZipFile zip)
        {
            _zip = zip;
        }

        /// <summary>Extracts every entry into the folder, overwriting files already there.</summary>
        public void ExtractFolder(string folder)
        {
            ZipFile.ExtractToDirectory(_zip.FileName, folder, true);
        }

        /// <summary>
        /// Adds the folder's content at the archive's root; the archive is on disk when this returns.
        /// </summary>
        public void AddFolder(string folder)
        {
            var level = _zip.CompressionLevel == CompressionLevelEnum.Highest
                ? System.IO.Compression.CompressionLevel.SmallestSize
                : System.IO.Compression.CompressionLevel.Optimal;
            using (var archive = ZipFile.Open(_zip.FileName, ZipArchiveMode.Update))
            {
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    var name = Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '/');
                    var existing = archive.GetEntry(name);
                    if (existing != null)
                        existing.Delete();
                    archive.CreateEntryFromFile(file, name, level);
                }
            }
        }
    }
}

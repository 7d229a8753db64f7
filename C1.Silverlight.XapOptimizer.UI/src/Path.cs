/*
 * String extension methods that turn a path into, or back from, a form relative to a reference
 * file path. Both return the path unchanged when the reference is null or empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace C1.Silverlight.XapOptimizer.UI
{
    /// <summary>
    /// Inside this namespace the name Path means this class, so framework calls must be written as
    /// System.IO.Path.
    /// </summary>
    public static class Path
    {
        private const string PREV_FOLDER = @"..\";


        /// <summary>
        /// Compares segments case-insensitively. At the first mismatch it emits one "..\" per
        /// remaining reference segment except the last, then the rest of path. Example:
        /// C:\a\b\f.xap against C:\a\c\x.dll differ at segment 2, giving 4-2-1 = 1 step and
        /// "..\c\x.dll". A different first segment, or a reference wholly matched, returns path
        /// unchanged.
        /// </summary>
        public static string ToRelativePath(this string path, string referencePath)
        {
            if (string.IsNullOrEmpty(referencePath))
            {
                return path;
            }

            var referenceTokens = referencePath.Split(System.IO.Path.DirectorySeparatorChar);
            var tokens = path.Split(System.IO.Path.DirectorySeparatorChar);

            if (referenceTokens == null || referenceTokens.Length == 0
                || tokens == null || tokens.Length == 0)
            {
                return path;
            }

            if (referenceTokens[0].ToLower() != tokens[0].ToLower())
            {
                return path;
            }

            var sb = new StringBuilder();
            for (int pos = 0; pos < referenceTokens.Length; pos++)
            {
                if (pos >= tokens.Length || referenceTokens[pos].ToLower() != tokens[pos].ToLower())
                {
                    for (int prevFolderPos = 0; prevFolderPos < referenceTokens.Length - pos - 1; prevFolderPos++)
                    {
                        sb.Append(PREV_FOLDER);
                    }

                    for (int fromPos = pos; fromPos < tokens.Length; fromPos++)
                    {
                        sb.Append(tokens[fromPos]);
                        if (fromPos < tokens.Length - 1)
                        {
                            sb.Append(@"\");
                        }
                    }

                    return sb.ToString();
                }
            }

            return path;
        }


        /// <summary>
        /// Sets the process-wide current directory to the reference's folder so GetFullPath
        /// resolves against it; the directory stays changed afterwards.
        /// </summary>
        public static string ToAbsolutePath(this string path, string referencePath)
        {
            if (string.IsNullOrEmpty(referencePath))
            {
                return path;
            }

            var pathToInput = System.IO.Path.GetDirectoryName(referencePath);
            Environment.CurrentDirectory = pathToInput;
            
            return System.IO.Path.GetFullPath(path);
        }

    }
}

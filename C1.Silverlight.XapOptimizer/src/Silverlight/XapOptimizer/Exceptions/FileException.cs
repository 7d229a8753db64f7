using System;

namespace C1.Silverlight.XapOptimizer.Exceptions
{
    /// <summary>
    /// Raised when a file of the optimization cannot be read or written.
    /// </summary>
    public class FileException : Exception
    {
        /// <summary>
        /// What went wrong with the file.
        /// </summary>
        public enum ErrorCode
        {
            CannotOpenOutputFile,
            CannotCreateBackup,
            FileAccessError
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileException"/> class.
        /// </summary>
        public FileException(ErrorCode code, string filePath, Exception innerException)
            : base(string.Format("{0}: {1}", code, filePath), innerException)
        {
            Code = code;
            FilePath = filePath;
        }

        public ErrorCode Code { get; private set; }

        public string FilePath { get; private set; }
    }

    /// <summary>
    /// Raised when an assembly cannot be optimized or signed.
    /// </summary>
    public class OptimizationException : Exception
    {
        /// <summary>
        /// What stopped the optimization.
        /// </summary>
        public enum ErrorCode
        {
            CannotOptimizeAssembly,
            SnkDoesNotExist,
            AssemblySnkMissing,
            CannotFindSnTool
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OptimizationException"/> class.
        /// </summary>
        /// <param name="code">The error.</param>
        /// <param name="argument">The assembly or file the error is about.</param>
        /// <param name="innerException">The cause, or null.</param>
        public OptimizationException(ErrorCode code, string argument, Exception innerException)
            : base(string.Format("{0}: {1}", code, argument), innerException)
        {
            Code = code;
            Argument = argument;
        }

        public ErrorCode Code { get; private set; }

        public string Argument { get; private set; }
    }
}

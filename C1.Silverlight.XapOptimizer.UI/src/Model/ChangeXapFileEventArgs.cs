using System;

namespace C1.Silverlight.XapOptimizer.UI.Model
{
    /// <summary>
    /// Carries the package chosen in place of the project's input package.
    /// </summary>
    public class ChangeXapFileEventArgs : EventArgs
    {
        public ChangeXapFileEventArgs(string newXapFile)
        {
            NewXapFile = newXapFile;
        }

        /// <summary>
        /// Gets the new package, or null when the user is to be asked for one.
        /// </summary>
        public string NewXapFile { get; private set; }
    }
}

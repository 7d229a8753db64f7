using System.IO;
using Microsoft.Win32;

namespace C1.Silverlight.XapOptimizer.UI.View
{
    /// <summary>
    /// This class is used to wrapup the common Open/Save dialogs.
    /// </summary>
    public static class DialogHelper
    {
        /// <summary>
        /// Open dialog that lets the user select an existing XAP file to be processed.
        /// </summary>
        /// <returns>Returns the path to the selected file. Null if the user cancels the operation.</returns>
        public static string OpenXapFileDialog()
        {
            // Calling with no arguments means the chosen file and its folder must already exist.
            return OpenXapFileDialog(true);
        }

        /// <summary>
        /// Open dialog that lets the user select an existing XAP file to be processed.
        /// </summary>
        /// <param name="checkFileExists">Indicates if the open dialog should verify that the file exists.</param>
        /// <returns>Returns the path to the selected file. Null if the user cancels the operation.</returns>
        public static string OpenXapFileDialog(bool checkFileExists)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.AddExtension = true;
            // Passing false lets the user type a name that does not exist yet, for example an
            // output target. The path check is switched off together with the file check.
            dialog.CheckFileExists = checkFileExists;
            dialog.CheckPathExists = checkFileExists;
            // With AddExtension on, a name typed without an extension gets ".xap" appended.
            dialog.DefaultExt = "xap";
            dialog.Filter = "Silverlight application File (*.xap)|*.xap";
            dialog.Multiselect = false;

            var result = dialog.ShowDialog();
            // ShowDialog returns a nullable bool. Only an explicit true means the user confirmed,
            // while false or no value both count as cancel.
            if (result.HasValue && result.Value)
                return dialog.FileName;

            return null;
        }

        /// <summary>
        /// Open dialog that lets the user select an existing XapOptimizer Project file.
        /// </summary>
        /// <returns>Returns the path to the selected file. Null if the user cancels the operation.</returns>
        public static string OpenProjectDialog()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.AddExtension = true;
            dialog.CheckFileExists = true;
            dialog.CheckPathExists = true;
            // The second filter lets the user pick a project file with any extension. No
            // DefaultExt is set, so a typed name is not given one.
            dialog.Filter = "XapOptimizer Project File (*.xoproj)|*.xoproj|All Files (*.*)|*.*";
            dialog.Multiselect = false;

            var result = dialog.ShowDialog();
            if (result.HasValue && result.Value)
                return dialog.FileName;

            return null;
        }

        /// <summary>
        /// Save dialog that lets the user choose where to save the XapOptimizer Project file.
        /// </summary>
        /// <param name="defaultFileName">Default path for the save dialog.</param>
        /// <returns>Returns the path to the selected file. Null if the user cancels the operation.</returns>
        public static string SaveProjectDialog(string defaultFileName)
        {
            SaveFileDialog dialog = new SaveFileDialog();

            // Without a default name the dialog opens with its own starting folder and an empty
            // name.
            if (!string.IsNullOrEmpty(defaultFileName))
            {
                dialog.FileName = defaultFileName;
                // Path.GetDirectoryName returns an empty string for a bare file name, and then the
                // dialog's usual starting folder applies.
                dialog.InitialDirectory = System.IO.Path.GetDirectoryName(defaultFileName);
            }

            // AddExtension appends the extension of the selected filter. "All Files" gives no
            // concrete extension to add.
            dialog.AddExtension = true;
            dialog.Filter = "XapOptimizer Project File (*.xoproj)|*.xoproj|All Files (*.*)|*.*";

            var result = dialog.ShowDialog();
            if (result.HasValue && result.Value)
                return dialog.FileName;

            return null;
        }
    }
}

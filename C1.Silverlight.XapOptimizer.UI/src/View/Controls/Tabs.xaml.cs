using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.IO;
using C1.Silverlight.XapOptimizer.UI.View;
using C1.Silverlight.XapOptimizer.UI.Properties;
using C1.Silverlight.XapOptimizer.UI.Model;
using System.Globalization;

namespace C1.Silverlight.XapOptimizer.UI.View.Controls
{
    /// <summary>
    /// This is the control that represents the Tab Control.
    /// </summary>
    public partial class Tabs : UserControl
    {

        #region Public Events

        /// <summary>
        /// This event is fired when the XAP file has changed.
        /// </summary>
        public event EventHandler<ChangeXapFileEventArgs> ChangeXapFile;

        /// <summary>
        /// This event is fired when the user selects to save the project.
        /// </summary>
        public event EventHandler ProjectSave;

        /// <summary>
        /// This event is fired when the user selects to save as the project.
        /// </summary>
        public event EventHandler ProjectSaveAs;

        /// <summary>
        /// This event is fired when the user selects to close the project.
        /// </summary>
        public event EventHandler ProjectClose;

        /// <summary>
        /// This event is fired when the user selects to optimize the XAP.
        /// </summary>
        public event EventHandler Optimize;

        #endregion

        #region Constructors
        
        /// <summary>
        /// Default constructor.
        /// </summary>
        public Tabs()
        {
            InitializeComponent();
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// This method is used to fire the ProjectSave event.
        /// </summary>
        protected void OnProjectSave()
        {
            // The null check skips raising when nobody has subscribed. The other On* methods
            // follow the same pattern.
            if (ProjectSave != null)
                ProjectSave(this, EventArgs.Empty);
        }

        /// <summary>
        /// This method is used to fire the ProjectSaveAs event.
        /// </summary>
        protected void OnProjectSaveAs()
        {
            if (ProjectSaveAs != null)
                ProjectSaveAs(this, EventArgs.Empty);
        }

        /// <summary>
        /// This method is used to fire the ProjectClose event.
        /// </summary>
        protected void OnProjectClose()
        {
            if (ProjectClose != null)
                ProjectClose(this, EventArgs.Empty);
        }

        /// <summary>
        /// This method is used to fire the Optimize event.
        /// </summary>
        protected void OnOptimize()
        {
            if (Optimize != null)
                Optimize(this, EventArgs.Empty);
        }
        #endregion

        #region UserControl Methods

        /// <summary>
        /// Executed when the control loads in the UI.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TabsControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribed on Loaded and removed on Unloaded, so a control that is loaded and
            // unloaded more than once holds one handler at a time instead of stacking duplicates.
            this.FilesControl.ChangeXapFile += FilesControl_ChangeXapFile;
        }

        /// <summary>
        /// Executed when the control unloads in the UI.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TabsControl_Unloaded(object sender, RoutedEventArgs e)
        {
            this.FilesControl.ChangeXapFile -= FilesControl_ChangeXapFile;
        }

        /// <summary>
        /// Executed when the Files Control has changed the XAP file.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FilesControl_ChangeXapFile(object sender, ChangeXapFileEventArgs e)
        {
            // Re-raises the child's event with this control as sender but passes the same event
            // args through, so listeners see the path chosen in the Files tab.
            if (ChangeXapFile != null)
                ChangeXapFile(this, e);
        }

        /// <summary>
        /// Executed when the user selects to save the opened project.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SaveProject_Click(object sender, RoutedEventArgs e)
        {
            OnProjectSave();
        }

        /// <summary>
        /// Executed when the user selects to save the opened project under a new name.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SaveAsProject_Click(object sender, RoutedEventArgs e)
        {
            OnProjectSaveAs();
        }

        /// <summary>
        /// Executed when the user selects to close the project.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            // Listeners are told first, and the pruning tab is reset only after they have handled
            // the close.
            OnProjectClose();
            this.PruningControl.OnClose();
        }

        /// <summary>
        /// Executed when the user selects to optimize the XAP.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OptimizeButton_Click(object sender, RoutedEventArgs e)
        {
            OnOptimize();
        }

        #endregion
        
        #region Public Methods
        
        /// <summary>
        /// This method is used to initialize the Tabs control and all the controls inside of it.
        /// </summary>
        public void Initialize()
        {
            // Every tab is initialized before the first tab is selected again, so the Files tab is
            // what shows after a project is opened or reset.
            this.FilesControl.Initialize();
            this.PruningControl.Initialize();
            this.ObfuscationControl.Initialize();
            this.SigningControl.Initialize();

            tabs.SelectedIndex = 0;
        }

        /// <summary>
        /// This method is used to indicate the current selected XAP file in the INFO panel.
        /// </summary>
        /// <param name="xapFile">Selected XAP file. If it is null or empty, the warning panel will be shown.</param>
        public void SetInputXapFile(string xapFile)
        {
            // Null or empty shows only the warning pair. Both pairs share the same grid column, so
            // exactly one image and one text must be visible at a time or they draw over each
            // other.
            if (string.IsNullOrEmpty(xapFile))
            {
                InfoImage.Visibility = System.Windows.Visibility.Collapsed;
                InfoText.Visibility = System.Windows.Visibility.Collapsed;
                WarningImage.Visibility = System.Windows.Visibility.Visible;
                WarningText.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                InfoImage.Visibility = System.Windows.Visibility.Visible;
                InfoText.Visibility = System.Windows.Visibility.Visible;
                WarningImage.Visibility = System.Windows.Visibility.Collapsed;
                WarningText.Visibility = System.Windows.Visibility.Collapsed;

                // FileInfo.Length throws FileNotFoundException when the path does not exist, so
                // the caller must pass a file that is present on disk.
                var fileSizeKb = LogFileBuilder.Format(new FileInfo(xapFile).Length);
                // The resource format receives the full path as {0} and the formatted size as {1}.
                // The text is trimmed with an ellipsis, so the tooltip carries the full path.
                InfoText.Text = string.Format(CultureInfo.CurrentUICulture, Properties.Resources.TABS_INFO_SELECTED_FILE, xapFile, fileSizeKb);
                InfoText.ToolTip = xapFile;
            }
        }
        #endregion
    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using C1.Silverlight.XapOptimizer.UI.Model;

namespace C1.Silverlight.XapOptimizer.UI.View.Controls
{
    /// <summary>
    /// The Files tab: the project's input and output packages.
    /// </summary>
    public partial class FilesControl : UserControl
    {
        /// <summary>
        /// This event is fired when the user asks for another input package.
        /// </summary>
        public event EventHandler<ChangeXapFileEventArgs> ChangeXapFile;

        public FilesControl()
        {
            InitializeComponent();
        }

        public void Initialize()
        {
            var optimizer = XapOptimizerProject.Current.Optimizer;
            txtInputXap.Text = optimizer.XapFilePath;
            txtOutputXap.Text = optimizer.OutputXapFilePath;

            // The tabs' status line shows the input package too.
            DependencyObject parent = this;
            while (parent != null && !(parent is Tabs))
                parent = LogicalTreeHelper.GetParent(parent);
            if (parent != null)
                ((Tabs)parent).SetInputXapFile(optimizer.XapFilePath);
        }

        private void ChangeInput_Click(object sender, RoutedEventArgs e)
        {
            // A null package asks the main window to let the user pick one.
            if (ChangeXapFile != null)
                ChangeXapFile(this, new ChangeXapFileEventArgs(null));
        }

        private void ChangeOutput_Click(object sender, RoutedEventArgs e)
        {
            string outputXapFile = DialogHelper.OpenXapFileDialog(false);
            if (!String.IsNullOrEmpty(outputXapFile))
            {
                XapOptimizerProject.Current.Optimizer.OutputXapFilePath = outputXapFile;
                XapOptimizerProject.Current.IsSavePending = true;
                txtOutputXap.Text = outputXapFile;
            }
        }
    }
}

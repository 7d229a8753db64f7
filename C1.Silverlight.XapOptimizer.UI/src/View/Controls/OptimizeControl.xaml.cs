/*
 * Shows the package sizes before and after an optimization and hands the user's next step to the
 * hosting view through four events. The host must set OptimizationResult before it calls
 * Initialize. The details link opens the project's log file with the shell.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace C1.Silverlight.XapOptimizer.UI.View.Controls
{
    /// <summary>
    /// The result of an optimization: the sizes before and after, and a link to the details report.
    /// </summary>
    public partial class OptimizeControl : UserControl
    {
        /// <summary>
        /// Nothing happens if no handler is attached. The host decides what going back, closing and
        /// saving mean.
        /// </summary>
        public event EventHandler Back;

        public event EventHandler Closed;

        public event EventHandler ProjectSave;

        public event EventHandler ProjectSaveAs;

        public OptimizeControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets or sets the result shown.
        /// </summary>
        public OptimizationResult OptimizationResult { get; set; }

        public void Initialize()
        {
            // LogFileBuilder.Format turns the byte counts into text, and the resource string
            // places that text. A null OptimizationResult throws here.
            labelWas.Text = String.Format(CultureInfo.CurrentUICulture, Properties.Resources.OPTIMIZATION_DONE_LABEL_WAS, LogFileBuilder.Format(OptimizationResult.XapSizeBefore));
            labelIs.Text = String.Format(CultureInfo.CurrentUICulture, Properties.Resources.OPTIMIZATION_DONE_LABEL_IS, LogFileBuilder.Format(OptimizationResult.XapSizeAfter));
        }

        private void Details_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // If the file cannot be opened, the user sees a warning that names what failed, using
            // the description given here.
            ExternalActions.OpenUrl(XapOptimizerProject.Current.LogFilePath, Properties.Resources.OPTIMIZATION_DETAILS);
        }

        private static void Raise(EventHandler handler, object sender)
        {
            // With no subscriber the click is ignored.
            if (handler != null)
                handler(sender, EventArgs.Empty);
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            Raise(Back, this);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Raise(Closed, this);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Raise(ProjectSave, this);
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            Raise(ProjectSaveAs, this);
        }
    }
}

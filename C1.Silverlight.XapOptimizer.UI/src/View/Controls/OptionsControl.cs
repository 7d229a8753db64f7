/*
 * Presents the application's persisted settings in an options panel, writes edits back on Apply
 * and discards them on Close or Cancel. The constructor fills the language and transition lists
 * before Load runs, so the stored selections can be matched against existing items. Apply copies
 * every control into Settings.Default and clears a signing-tool path that fails validation. It
 * then saves, restores the untitled project name when an unsaved untitled project exists, and
 * raises Closed. Close and Cancel reload from the stored settings before raising Closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using C1.Silverlight.XapOptimizer.Signing;
using System.Globalization;
using C1.Silverlight.XapOptimizer.UI.Properties;
using C1.Silverlight.XapOptimizer.UI.View.Transitions;

namespace C1.Silverlight.XapOptimizer.UI.View.Controls
{
    public partial class OptionsControl : UserControl
    {
        public event EventHandler Closed;

        public OptionsControl()
        {
            InitializeComponent();
            cboLanguages.ItemsSource = ((App)Application.Current).GetAvailableCultures();
            cboLanguages.DisplayMemberPath = "NativeName";

            cboTransitions.ItemsSource = TransitionManager.AvailableStrategies;

            Load();
        }

        private void snLocationBrowse_Click(object sender, RoutedEventArgs e)
        {
            // The dialog does not require the file to exist, so any path can be entered; it is
            // only checked later, in Apply.
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
            ofd.AddExtension = true;
            ofd.CheckFileExists = false;
            ofd.CheckPathExists = false;
            ofd.DefaultExt = "exe";
            ofd.Filter = "Executable File (*.exe)|*.exe";
            ofd.Multiselect = false;

            if (ofd.ShowDialog() == true)
            {
                txtSNLocation.Text = ofd.FileName;
            }
        }

        private void Load()
        {
            // Selection works only if the stored culture equals one of the items from
            // GetAvailableCultures.
            cboLanguages.SelectedItem = Settings.Default.Language;
            chkAutomaticUpdates.IsChecked = Settings.Default.AutomaticUpdates;
            cboTransitions.SelectedIndex = Settings.Default.TransitionIndex;
            chkTabTips.IsChecked = Settings.Default.ShowTips;
            txtSNLocation.Text = Settings.Default.SNLocation;
            chkBackupInput.IsChecked = Settings.Default.BackupInputFile;
            txtBackupSubfolder.Text = Settings.Default.BackupInputFileSubfolder;
        }

        private void apply_Click(object sender, RoutedEventArgs e)
        {
            var project = XapOptimizerProject.Current;
            // Evaluated before any setting changes. The project name is then re-read from the
            // resource after saving.
            bool needProjectUpdate = project != null && project.IsSavePending && project.ProjectName == Properties.Resources.PROJECT_UNTITLED;

            Settings.Default.Language = (CultureInfo)cboLanguages.SelectedItem;

            Settings.Default.AutomaticUpdates = chkAutomaticUpdates.IsChecked.Value;
            Settings.Default.TransitionIndex = cboTransitions.SelectedIndex;
            Settings.Default.ShowTips = chkTabTips.IsChecked.Value;

            if (SigningManager.ValidateSnExe(txtSNLocation.Text))
            {
                Settings.Default.SNLocation = txtSNLocation.Text;
            }
            else
            {
                // An invalid path empties both the stored setting and the text box, so the user
                // can see it was rejected.
                Settings.Default.SNLocation = txtSNLocation.Text = String.Empty;
            }

            Settings.Default.BackupInputFile = chkBackupInput.IsChecked.Value;
            Settings.Default.BackupInputFileSubfolder = txtBackupSubfolder.Text;
            Settings.Default.Save();

            if (needProjectUpdate)
            {
                project.ProjectName = Properties.Resources.PROJECT_UNTITLED;
                // Marks the project as pending again after its name is reassigned.
                XapOptimizerProject.Current.IsSavePending = true;
            }

            // Clearing and resetting ItemsSource makes the combo rebuild its entries. Clearing
            // drops the selection, so the saved index is applied again afterwards.
            cboTransitions.ItemsSource = null;
            cboTransitions.ItemsSource = TransitionManager.AvailableStrategies;
            cboTransitions.SelectedIndex = Settings.Default.TransitionIndex;

            OnClosed();
        }

        private void txtBackupSubfolder_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Removes characters that are invalid in file names, but keeps backslashes: "bk:up?"
            // becomes "bkup", while "a\b" is left as it is.
            string folderPath = txtBackupSubfolder.Text;
            folderPath = folderPath.Replace("/", "");
            folderPath = folderPath.Replace(":", "");
            folderPath = folderPath.Replace("*", "");
            folderPath = folderPath.Replace("?", "");
            folderPath = folderPath.Replace("\"", "");
            folderPath = folderPath.Replace("<", "");
            folderPath = folderPath.Replace(">", "");
            folderPath = folderPath.Replace("|", "");
            // Setting Text can re-enter this handler, but the second pass has nothing left to
            // strip.
            txtBackupSubfolder.Text = folderPath;
        }

        public void OnClosed()
        {
            if (Closed != null)
            {
                Closed(this, EventArgs.Empty);
            }
        }

        private void close_Click(object sender, RoutedEventArgs e)
        {
            // Reloading throws away unapplied edits, so the panel shows the stored values the next
            // time it opens.
            Load();
            OnClosed();
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            Load();
            OnClosed();
        }
    }
}

/*
 * Drives the strong-name signing panel: it builds one SigningDetails row per assembly, keeps a
 * list of key-file choices shared by every instance, and reacts to choices in each row's key combo
 * box. The first three entries of SnkItems are the New, Browse and Clear commands, and key paths
 * follow them. Initialize needs XapOptimizerProject.Current to be loaded. It either reuses the
 * saved rows, when signing is enabled, or creates rows for the application assembly and each
 * optimizable assembly, and then binds the panel to the signing context. Any row change other than
 * EnableSigning sets every row's EnableSigning from whether that row has a key path, and marks the
 * project as needing a save. Picking New or Browse opens a file dialog, adds the chosen path and
 * selects it, and a cancel or failure restores the previous choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using C1.Silverlight.XapOptimizer.UI.ViewModel;
using C1.Silverlight.XapOptimizer.UI.Properties;
using C1.Silverlight.XapOptimizer.Analysis;
using C1.Silverlight.XapOptimizer.UI.Model.Project;
using System.ComponentModel;
using System.Globalization;
using Microsoft.Win32;
using Microsoft.Windows.Controls;
using C1.Silverlight.XapOptimizer.Signing;
using Mono.Cecil;

namespace C1.Silverlight.XapOptimizer.UI.View.Controls
{
  public partial class SigningControl : UserControl
  {
    /// <summary>
    /// Default extension for both the save and open key dialogs.
    /// </summary>
    private const string SNK_EXTENSION = "snk";
    /// <summary>
    /// Filter text substituted into the localized dialog filter format string.
    /// </summary>
    private const string SNK_FILTER = @"(*.snk)|*.snk";

    /// <summary>
    /// Static and shared by all instances. Indexes 0 to 2 hold the command labels, so key paths
    /// start at index 3, and the setting-change handler below relies on that.
    /// </summary>
    public static List<string> SnkItems = new List<string>();

    /// <summary>
    /// Seeds the three commands once for the type, before any instance or handler touches the list.
    /// </summary>
    static SigningControl()
    {
      AddStandardSnkItems();
    }

    public SigningControl()
    {
      InitializeComponent();
      // Any setting change resets the three commands and keeps the key paths after them. Clear
      // runs first, so running this once per instance still leaves exactly three commands.
      Settings.Default.SettingChanging += (s, e) =>
        {
          // Skip(3) drops the command labels, and ToList copies the paths before Clear empties the
          // list they come from.
          var keyPaths = SnkItems.Skip(3).ToList();
          SnkItems.Clear();
          AddStandardSnkItems();
          SnkItems.AddRange(keyPaths);
        };
    }

    /// <summary>
    /// User control initialize
    /// </summary>
    public void Initialize()
    {
      // Every click on the enable-signing checkbox marks the project as having unsaved changes.
      checkEnableSigning.Click += (s, e) =>
        {
          XapOptimizerProject.Current.IsSavePending = true;
        };

      Settings.Default.SettingChanging += (s, e) =>
        {
          SNWarning.GetBindingExpression(StackPanel.VisibilityProperty).UpdateTarget();
        };

      // With signing already enabled, the saved rows are kept, and each key path is added to the
      // shared list so its combo box can show it as a selectable item.
      if (XapOptimizerProject.Current.SigningContext.EnableSigning)
      {
        foreach (var details in XapOptimizerProject.Current.SigningContext.SigningDetails)
        {
          details.PropertyChanged += SigningDetails_PropertyChanged;
          AddSnkItem(details.SnkFilePath);
        }
      }
      else
      {
        // Otherwise rows are appended, keyed by simple assembly name: the application assembly
        // first if one was found, then each optimizable assembly.
        if (XapOptimizerProject.Current.DependencyAnalysisContext.ApplicationAssembly != null)
        {
          SigningDetails details = new SigningDetails()
          {
            AssemblyName = XapOptimizerProject.Current.DependencyAnalysisContext.ApplicationAssembly.Name.Name
          };
          details.PropertyChanged += SigningDetails_PropertyChanged;
          XapOptimizerProject.Current.SigningContext.SigningDetails.Add(details);
        }
        foreach (var item in XapOptimizerProject.Current.DependencyAnalysisContext.OptimizableAssemblies)
        {
          SigningDetails details = new SigningDetails()
          {
            AssemblyName = item.Name.Name
          };
          details.PropertyChanged += SigningDetails_PropertyChanged;
          XapOptimizerProject.Current.SigningContext.SigningDetails.Add(details);
        }
      }
      DataContext = XapOptimizerProject.Current.SigningContext;
    }

    private static void AddStandardSnkItems()
    {
      SnkItems.Add(C1.Silverlight.XapOptimizer.UI.Properties.Resources.SIGNING_SNK_OPTIONS_NEW);
      SnkItems.Add(C1.Silverlight.XapOptimizer.UI.Properties.Resources.SIGNING_SNK_OPTIONS_BROWSE);
      SnkItems.Add(C1.Silverlight.XapOptimizer.UI.Properties.Resources.SIGNING_SNK_OPTIONS_CLEAR);
    }

    /// <summary>
    /// Null, empty and already-present paths are skipped. A path that differs from a listed one
    /// only in case is added, so the combo box can select it as it was given.
    /// </summary>
    private static void AddSnkItem(string newItem)
    {
      if (!String.IsNullOrEmpty(newItem) && !SnkItems.Contains(newItem))
      {
        SnkItems.Add(newItem);
      }
    }

    /// <summary>
    /// Handler for details modification
    /// </summary>
    private void SigningDetails_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // EnableSigning changes are ignored, which also keeps the loop below from re-entering this
      // handler through its own assignments.
      if (e.PropertyName == "EnableSigning")
      {
        return;
      }
      // A row ends up enabled exactly when it has a key path. For example, clearing one row's path
      // turns signing off for that row and re-enables any row that still has a path.
      foreach (var details in XapOptimizerProject.Current.SigningContext.SigningDetails)
      {
        details.EnableSigning = !String.IsNullOrEmpty(details.SnkFilePath);
      }
      XapOptimizerProject.Current.IsSavePending = true;
    }

    /// <summary>
    /// "Select all" checkbox click handler
    /// </summary>
    private void SelectAll_Checked(object sender, RoutedEventArgs e)
    {
      // Guards against clicks that arrive before a project or its signing context exists.
      if (XapOptimizerProject.Current == null || XapOptimizerProject.Current.SigningContext == null)
      {
        return;
      }

      foreach (SigningDetails details in XapOptimizerProject.Current.SigningContext.SigningDetails)
      {
        details.EnableSigning = true;
      }
    }

    /// <summary>
    /// "Select all" checkbox uncheck handler
    /// </summary>
    private void SelectAll_Unchecked(object sender, RoutedEventArgs e)
    {
      if (XapOptimizerProject.Current == null || XapOptimizerProject.Current.SigningContext == null)
      {
        return;
      }

      foreach (SigningDetails details in XapOptimizerProject.Current.SigningContext.SigningDetails)
      {
        details.EnableSigning = false;
      }
    }

    /// <summary>
    /// SNK combo selection changed handler
    /// </summary>
    private void SnkComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Setting SelectedItem to null, as the Clear branch does, raises this event again with
      // nothing added, and that case ends here.
      if (e.AddedItems.Count == 0)
      {
        // Ignore empty selection
        return;
      }
      bool changed = false;
      string selectedItem = (string)e.AddedItems[0];
      // With no previous selection the fallback is an empty string, which is not in the list, so
      // restoring it leaves nothing selected.
      string prevSelectedItem = e.RemovedItems.Count > 0 ? (string)e.RemovedItems[0] : string.Empty;

      if (selectedItem == C1.Silverlight.XapOptimizer.UI.Properties.Resources.SIGNING_SNK_OPTIONS_NEW) // "New"
      {
        ComboBox sourceComboBox = (ComboBox)sender;
        SaveFileDialog sfd = new SaveFileDialog();
        sfd.AddExtension = true;
        sfd.DefaultExt = SNK_EXTENSION;
        // The localized resource is a format string, and its placeholder receives the snk filter.
        sfd.Filter = String.Format(CultureInfo.CurrentUICulture, C1.Silverlight.XapOptimizer.UI.Properties.Resources.SIGNING_DIALOG_SNK_FILES, SNK_FILTER);
        bool? dialogResult = sfd.ShowDialog();
        if (dialogResult.HasValue && dialogResult.Value)
        {
          // The key pair is created with the sn tool at the path stored in settings. A false
          // result and a SnkToolErrorException both leave changed false, each with its own error
          // message.
          SigningManager manager = new SigningManager(new SigningOptions() { SnToolPath = Settings.Default.SNLocation });
          string errorMessage = null;
          try
          {
            bool snkCreated = manager.CreateStrongNameKeyPair(sfd.FileName);
            if (snkCreated)
            {
              AddSnkItem(sfd.FileName);
              // Selecting the new path raises this handler again with a plain path, which matches
              // no command and leaves changed false in that nested call.
              sourceComboBox.SelectedItem = sfd.FileName;
              changed = true;
            }
            else
            {
              errorMessage = String.Format(CultureInfo.CurrentUICulture, C1.Silverlight.XapOptimizer.UI.Properties.Resources.SIGNING_CANNOT_CREATE_SNK_FILE, sfd.FileName);
            }
          }
          catch (SigningManager.SnkToolErrorException ex)
          {
            errorMessage = MessageHelper.SnkToolMessage(ex, null);
          }
          // On failure the message is reported and the combo box returns to its prior item, so the
          // New command never stays selected.
          if (!changed)
          {
            App.WriteMessage(errorMessage, false);
            sourceComboBox.SelectedItem = prevSelectedItem;
          }
        }
        else
        {
          // The dialog was cancelled, so the previous selection is put back.
          sourceComboBox.SelectedItem = prevSelectedItem;
        }
      }
      else if (selectedItem == C1.Silverlight.XapOptimizer.UI.Properties.Resources.SIGNING_SNK_OPTIONS_BROWSE) // "Browse..."
      {
        ComboBox sourceComboBox = (ComboBox)sender;
        OpenFileDialog ofd = new OpenFileDialog();
        ofd.AddExtension = true;
        ofd.CheckFileExists = true;
        ofd.CheckPathExists = true;
        ofd.DefaultExt = SNK_EXTENSION;
        ofd.Filter = String.Format(CultureInfo.CurrentUICulture, C1.Silverlight.XapOptimizer.UI.Properties.Resources.SIGNING_DIALOG_SNK_FILES, SNK_FILTER);
        ofd.Multiselect = false;
        bool? dialogResult = ofd.ShowDialog();
        if (dialogResult.HasValue && dialogResult.Value)
        {
          // CheckFileExists limits the dialog to existing files. The path is added unless it is
          // already listed, and then it is selected.
          AddSnkItem(ofd.FileName);
          sourceComboBox.SelectedItem = ofd.FileName;
          changed = true;
        }
        else
        {
          sourceComboBox.SelectedItem = prevSelectedItem;
        }
      }
      else if (selectedItem == C1.Silverlight.XapOptimizer.UI.Properties.Resources.SIGNING_SNK_OPTIONS_CLEAR) // "Clear"
      {
        ComboBox sourceComboBox = (ComboBox)sender;
        // This raises the handler again with no added item, which the empty-selection check
        // ignores.
        sourceComboBox.SelectedItem = null;
      }

      // The edited row is the combo box's own, whichever row the grid has selected.
      if (changed)
      {
        (((ComboBox)sender).DataContext as SigningDetails).EnableSigning = true;
      }
    }
  }
}

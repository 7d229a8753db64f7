/*
 * Start screen that lists recently opened projects and forwards the user's choices as events:
 * create, open, or a picked recent item. Each time it loads, it rebuilds its data context from the
 * RecentProjects setting. A path that repeats an earlier one, ignoring case, is dropped, and the
 * rest keep their order. The control opens nothing itself; listeners act on the events, and a
 * recent-item click passes that item's view model.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using C1.Silverlight.XapOptimizer.UI.ViewModel;
using C1.Silverlight.XapOptimizer.UI.Properties;
using C1.Silverlight.XapOptimizer.UI.Model.Project;

namespace C1.Silverlight.XapOptimizer.UI.View.Controls
{
  public partial class Start : UserControl
  {
    public event EventHandler ProjectCreate;

    public event EventHandler ProjectOpen;

    public event EventHandler<MRUItemSelectedEventArgs> MRUItemSelected;

    public Start()
    {
      InitializeComponent();
      // Running on every Loaded rebuilds the list each time the control is shown, which picks up
      // projects recorded in the meantime.
      Loaded += (s, a) => Initialize();
    }

    /// <summary>
    /// User control initialize
    /// </summary>
    public void Initialize()
    {
      // With no setting saved, the current data context is left as it is.
      if (Settings.Default.RecentProjects == null)
      {
        return;
      }
      List<MRUItemViewModel> source = new List<MRUItemViewModel>();
      foreach (string fullPath in Settings.Default.RecentProjects)
      {
        // The case-insensitive match turns "C:\P\a.xap" and "c:\p\A.xap" into a single entry: the
        // first one seen.
        if (!source.Exists(item => String.Compare(item.ProjectPath, fullPath, true) == 0))
        {
          source.Add(new MRUItemViewModel(fullPath));
        }
      }
      this.DataContext = source;
    }

    /// <summary>
    /// Raises ProjectCreate event
    /// </summary>
    protected void OnProjectCreate()
    {
      // Raising is skipped when no handler is attached.
      if (ProjectCreate != null)
      {
        ProjectCreate(this, EventArgs.Empty);
      }
    }

    /// <summary>
    /// Raises ProjectOpen event
    /// </summary>
    protected void OnProjectOpen()
    {
      if (ProjectOpen != null)
      {
        ProjectOpen(this, EventArgs.Empty);
      }
    }

    /// <summary>
    /// Raises MRUItemSelected
    /// </summary>
    protected void OnMRUItemSelected(MRUItemSelectedEventArgs e)
    {
      if (MRUItemSelected != null)
      {
        MRUItemSelected(this, e);
      }
    }

    private void CreateNewProject_Click(object sender, RoutedEventArgs e)
    {
      OnProjectCreate();
    }

    private void OpenProject_Click(object sender, RoutedEventArgs e)
    {
      OnProjectOpen();
    }

    private void MRUItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      FrameworkElement fe = (FrameworkElement)sender;
      // The clicked element's DataContext is one of the MRUItemViewModel entries built in
      // Initialize.
      MRUItemViewModel mruItem = (MRUItemViewModel)fe.DataContext;
      OnMRUItemSelected(new MRUItemSelectedEventArgs(mruItem));
    }
  }
}

/*
 * Hosts the application's main window, which switches its central ContentPlaceholder between a
 * start page, a tabbed project editor and an optimization result view. Creating or opening a
 * project runs on a BackgroundWorker behind a loading overlay. The worker's completion handler
 * then shows the editor, or the start page if loading failed. Every handler reads the shared
 * XapOptimizerProject.Current. Failures are wrapped in ApplicationException and sent through
 * InvokeHandleKnownExceptions, which shows known messages, switches to the About page when the
 * license is missing, and rethrows anything else. Closing a project offers to save first, deletes
 * its temporary store and returns to the start page.
 */
using System;
using System.Windows;
using System.IO;
using System.Globalization;
using System.ComponentModel;
using System.Windows.Controls;

using C1.Silverlight.XapOptimizer.Licensing;

using C1.Silverlight.XapOptimizer.UI.View.Controls;

namespace C1.Silverlight.XapOptimizer.UI.View
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// The start page is the XAML-declared initial child of ContentPlaceholder, while the other
		/// two views are built in code. The three are swapped in as that placeholder's child.
		/// </summary>
		Start startControl;
		Tabs tabsControl;
		OptimizeControl optimizeControl;

		/// <summary>
		/// Gets or sets a value indicating whether this window is loading.
		/// </summary>
		/// <value>
		///   <c>true</c> if this window is loading; otherwise, <c>false</c>.
		/// </value>
		public Boolean IsLoading
		{
			get
			{
				// The overlay's visibility is the only state behind this flag, so anything other
				// than Visible reads as false.
				return this.loading.Visibility == Visibility.Visible;
			}
			set
			{
				this.loading.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether we are in Optimizing stage.
		/// </summary>
		/// <value>
		///   <c>true</c> if this window is optimizing; otherwise, <c>false</c>.
		/// </value>
		public Boolean IsOptimizing
		{
			get
			{
				return this.optimizing.Visibility == Visibility.Visible;
			}
			set
			{
				this.optimizing.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MainWindow"/> class.
		/// </summary>
		public MainWindow()
		{
			InitializeComponent();

			// Initialization
			Transitions.TransitionManager.Presenter = this.transitionPresenter;
			// The presenter and target are set here so that GoToMain, at the end of this
			// constructor, can apply the first transition.
			Transitions.TransitionManager.CurrentStrategy.CurrentTarget = this.ContentPlaceholder;
			// The cast throws InvalidCastException if the placeholder's initial child is not a
			// Start.
			this.startControl = (Start)this.ContentPlaceholder.Child;
            this.tabsControl = new Tabs();
            this.optimizeControl = new OptimizeControl();

			// Project events
			this.startControl.ProjectCreate += (s, e) => InvokeHandleKnownExceptions(StartProject);
			this.startControl.ProjectOpen += (s, e) => InvokeHandleKnownExceptions(OpenProject);
			this.startControl.MRUItemSelected += (s, e) => InvokeHandleKnownExceptions(OpenProject, e.MRUItem.ProjectPath);
			// Unlike the start-page events, these handlers are not wrapped in
			// InvokeHandleKnownExceptions, so an ApplicationException from them leaves the
			// handler.
			this.tabsControl.ChangeXapFile += (sender, args) =>
			{
				// A null NewXapFile means the user picks a file through the open dialog; otherwise
				// the given file is loaded directly.
				if (args.NewXapFile == null)
					StartProject();
				else
					StartProject(args.NewXapFile);
			};
			this.tabsControl.ProjectSave += (s, e) => SaveProject();
			this.tabsControl.ProjectSaveAs += (s, e) => SaveAsProject();
			this.tabsControl.ProjectClose += (s, e) => CloseProject();

			// Optimize events
			this.tabsControl.Optimize += (s, e) => InvokeHandleKnownExceptions(Optimize);
			this.optimizeControl.Closed += (s, e) => CloseProject();
			this.optimizeControl.Back += (s, e) => GoBack();
			this.optimizeControl.ProjectSave += (s, e) => SaveProject();
			this.optimizeControl.ProjectSaveAs += (s, e) => SaveAsProject();

			GoToMain();
		}

		/// <summary>
		/// Closes the current project, prompting to save, then loads it again from disk. This
		/// returns the editor to a freshly loaded state. If the user cancels the close, nothing
		/// changes.
		/// </summary>
		void GoBack()
		{
			XapOptimizerProject project = XapOptimizerProject.Current;
			if (project != null)
			{
				if (!this.CloseProject())
					return;

				// An unsaved project has no project file, so it is rebuilt from its XAP path, and
				// its output path is passed along to be restored after loading.
				if (string.IsNullOrEmpty(project.ProjectFile))
					this.StartProject(project.Optimizer.XapFilePath, project.Optimizer.OutputXapFilePath);
				else
					this.OpenProject(project.ProjectFile);
			}

			// A reopening that failed has closed the project and left the start page.
			if (XapOptimizerProject.Current != null)
				ContentPlaceholder.Child = this.tabsControl;
		}

		void InvokeHandleKnownExceptions(Action<String> action, String parameter)
		{
			InvokeHandleKnownExceptions(() => action.Invoke(parameter));
		}

		/// <summary>
		/// Catches only ApplicationException and decides by its InnerException. A missing license
		/// switches to the About page and is swallowed. A known message is written, and is rethrown
		/// only in command-line mode. An unknown cause is rethrown. Exceptions of other types are
		/// not caught here.
		/// </summary>
		void InvokeHandleKnownExceptions(Action action)
		{
			try
			{
				if (action != null)
				{
					action.Invoke();
				}
			}
			catch (ApplicationException exc)
			{
				if (exc.InnerException is XapOptimizerMissingLicenseException)
					this.GoToAbout();
				else
				{
					String message = MessageHelper.MessageFromKnownException(exc.InnerException);
					if (message != null)
					{
						App.WriteMessage(message, true);
						if (App.IsXapOptimizerCmd)
							throw;
					}
					else
						throw exc;
				}
			}
		}

		#region Startup

		/// <summary>
		/// A null or empty path means the dialog was cancelled, so nothing is loaded.
		/// </summary>
		void StartProject()
		{
			String xapFilePath = DialogHelper.OpenXapFileDialog();
			if (!String.IsNullOrEmpty(xapFilePath))
			{
				this.StartProject(xapFilePath);
			}
		}

		/// <summary>
		/// Resets the progress bar, shows the overlay and attaches the worker handlers before
		/// handing the worker to XapOptimizerProject.Create. The handlers must be attached first,
		/// because loading continues after this method returns.
		/// </summary>
		public void StartProject(String xapFile, String outputXapFile = null)
		{
			BackgroundWorker worker = new BackgroundWorker();
			worker.WorkerReportsProgress = true;
			this.LoadingProgress.Value = 0.0;
			this.IsLoading = true;
			try
			{
				// The surrounding try only covers the synchronous setup. Failures from the
				// background load arrive in this handler on the UI thread, outside any caller's try
				// block, so known errors are handled here directly.
				worker.RunWorkerCompleted += (sender, args) =>
				{
					// A caller-supplied output path, such as the one GoBack carries over, replaces
					// the one the newly loaded project has.
					if (!String.IsNullOrEmpty(outputXapFile))
						XapOptimizerProject.Current.Optimizer.OutputXapFilePath = outputXapFile;

					this.IsLoading = false;

					if (args.Error != null)
					{
						if (XapOptimizerProject.Current != null)
							XapOptimizerProject.Current.Close();
						// The project is closed, so the start page is shown, as after a failed reopening.
						ContentPlaceholder.Child = this.startControl;
						// Throwing inside InvokeHandleKnownExceptions gives background failures
						// the same known-message handling that synchronous failures get from their
						// callers.
						InvokeHandleKnownExceptions(() => { throw new ApplicationException(Properties.Resources.EXCEPTION_CREATE_PROJECT, args.Error); });
						return;
					}

					ContentPlaceholder.Child = this.tabsControl;
					this.tabsControl.Initialize();
				};

				worker.ProgressChanged += (s, e) =>
				{
					this.LoadingProgress.Value = e.ProgressPercentage;
				};

				XapOptimizerProject.Create(xapFile, worker, false);
			}
			catch (Exception exc)
			{
				// A synchronous failure closes any partly created project and sets the bar to 100
				// before hiding the overlay.
				if (XapOptimizerProject.Current != null)
					XapOptimizerProject.Current.Close();
				this.LoadingProgress.Value = 100.0;
				this.IsLoading = false;
				throw new ApplicationException(Properties.Resources.EXCEPTION_CREATE_PROJECT, exc);
			}
		}

		#endregion

		#region Open Project

		void OpenProject()
		{
			String projectFile = DialogHelper.OpenProjectDialog();
			if (!String.IsNullOrEmpty(projectFile))
			{
				this.OpenProject(projectFile);
			}
		}

		/// <summary>
		/// Works like StartProject, with LoadFromUI doing the load. Missing files found
		/// synchronously are handled here with a prompt rather than rethrown.
		/// </summary>
		public void OpenProject(String projectFile)
		{
			try
			{
				this.LoadingProgress.Value = 0.0;
				this.IsLoading = true;

				// Load project using background worker to prevent UI blocking.
				BackgroundWorker worker = new BackgroundWorker();
				worker.WorkerReportsProgress = true;

				worker.RunWorkerCompleted += (sender, args) =>
				{
					this.IsLoading = false;

					if (args.Error != null)
					{
						if (XapOptimizerProject.Current != null)
							XapOptimizerProject.Current.Close();
						// The project is closed, so the start page is shown, as after a failed reopening.
						ContentPlaceholder.Child = this.startControl;
						InvokeHandleKnownExceptions(() => { throw new ApplicationException(Properties.Resources.EXCEPTION_OPEN_PROJECT, args.Error); });
						return;
					}

					ContentPlaceholder.Child = this.tabsControl;
					this.tabsControl.Initialize();
				};

				worker.ProgressChanged += (s, e) =>
				{
					this.LoadingProgress.Value = e.ProgressPercentage;
				};

				XapOptimizerProject.LoadFromUI(projectFile, worker);
			}
			catch (Exception exc)
			{
				// A missing directory or file is answered with a yes/no prompt and not rethrown,
				// so the caller sees no exception.
				if (exc is DirectoryNotFoundException || exc is FileNotFoundException)
				{
					string message = string.Empty;
					string title = string.Empty;

					// The exact message text "XapFileNotFound" selects the missing-XAP prompt,
					// which names the exception's FileName and the project path.
					if (exc.Message.Equals("XapFileNotFound"))
					{
						message = string.Format(CultureInfo.CurrentUICulture, Properties.Resources.START_CANNOT_FIND_XAPFILE,
							(exc as FileNotFoundException).FileName, projectFile);
						title = Properties.Resources.START_CANNOT_FIND_XAPFILE_TITLE;
					}
					else
					{
						message = string.Format(CultureInfo.CurrentUICulture, Properties.Resources.START_CANNOT_FIND_RECENT_PROJECT, projectFile);
						title = Properties.Resources.START_CANNOT_FIND_RECENT_PROJECT_TITLE;
					}

					// Yes removes the entry from the recent list, closes any project and
					// reinitializes the start page so the list is redrawn. No leaves the entry in
					// place.
					if (MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
					{
						XapOptimizerProject.RemoveFromRecentProjects(projectFile);

						if (XapOptimizerProject.Current != null)
							XapOptimizerProject.Current.Close();
						startControl.Initialize();
					}

					this.LoadingProgress.Value = 100.0;
					this.IsLoading = false;
				}
				else
				{
					if (XapOptimizerProject.Current != null)
						XapOptimizerProject.Current.Close();
					this.LoadingProgress.Value = 100.0;
					this.IsLoading = false;
					throw new ApplicationException(Properties.Resources.EXCEPTION_OPEN_PROJECT, exc);
				}
			}
		}

		#endregion

		#region SaveProject

		/// <summary>
		/// Without a project file, the save dialog suggests the XAP name without its extension, for
		/// example "Shop" for Shop.xap. Cancelling saves nothing. With a project file, saving
		/// happens only when changes are pending. CloseProject checks IsSavePending afterwards.
		/// </summary>
		void SaveProject()
		{
			try
			{
				if (String.IsNullOrEmpty(XapOptimizerProject.Current.ProjectFile))
				{
					String projectName = System.IO.Path.GetFileNameWithoutExtension(XapOptimizerProject.Current.Optimizer.XapFilePath);
					String projectFile = DialogHelper.SaveProjectDialog(projectName);
					if (!String.IsNullOrEmpty(projectFile))
					{
						XapOptimizerProject.Current.Save(projectFile);
					}
				}
				else
				{
					if (XapOptimizerProject.Current.IsSavePending)
					{
						XapOptimizerProject.Current.Save(XapOptimizerProject.Current.ProjectFile);
					}
				}
			}
			catch (Exception exc)
			{
				// The project stays open, so its unsaved changes are kept.
				this.LoadingProgress.Value = 100.0;
				this.IsLoading = false;
				throw new ApplicationException(Properties.Resources.EXCEPTION_SAVE_PROJECT, exc);
			}
		}

		void SaveAsProject()
		{
			try
			{
				// Always prompts and saves whether or not changes are pending. It suggests the
				// existing project file path, or else the XAP name without its extension.
				String projectName = XapOptimizerProject.Current.ProjectFile;
				if (String.IsNullOrEmpty(projectName))
					projectName = System.IO.Path.GetFileNameWithoutExtension(XapOptimizerProject.Current.Optimizer.XapFilePath);
				String projectFile = DialogHelper.SaveProjectDialog(projectName);
				if (!String.IsNullOrEmpty(projectFile))
				{
					XapOptimizerProject.Current.Save(projectFile);
				}
			}
			catch (Exception exc)
			{
				// The project stays open, so its unsaved changes are kept.
				this.LoadingProgress.Value = 100.0;
				this.IsLoading = false;
				throw new ApplicationException(Properties.Resources.EXCEPTION_SAVE_PROJECT, exc);
			}
		}

		#endregion

		#region Close Project

		/// <summary>
		/// Returns false only when the user picks Cancel on the save prompt, or Yes and then cancels
		/// the save dialog. Callers rely on this:
		/// window closing is cancelled and GoBack stops.
		/// </summary>
		Boolean CloseProject()
		{
			if (XapOptimizerProject.Current == null) return true;

			// The save prompt appears only when changes are pending. Otherwise the project closes
			// at once.
			if (XapOptimizerProject.Current.IsSavePending)
			{
				MessageBoxResult result = MessageBox.Show(Properties.Resources.SAVE_CHANGES_MESSAGE, Properties.Resources.APP_TITLE,
					MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);

				switch (result)
				{
					case MessageBoxResult.Yes:
						// If SaveProject throws, the exception leaves CloseProject and the project
						// stays open.
						SaveProject();
						// Cancelling the save dialog leaves the changes unsaved, as Cancel does.
						if (XapOptimizerProject.Current.IsSavePending)
							return false;
						break;
					case MessageBoxResult.Cancel:
						return false; // Cancel
					case MessageBoxResult.No:
					case MessageBoxResult.None:
					case MessageBoxResult.OK:
						// No, and the None and OK results, clear the pending flag and close
						// without saving.
						XapOptimizerProject.Current.IsSavePending = false;
						break;
					default:
						break;
				}
			}

			// CleanProject runs before Close because it reads the temporary store path through
			// Current.
			CleanProject();
			XapOptimizerProject.Current.Close();
			ContentPlaceholder.Child = startControl;
			this.startControl.Initialize();
			Title = Properties.Resources.APP_TITLE;
			return true;
		}

		/// <summary>
		/// Deletes the temporary store recursively. Any exception is ignored so that closing still
		/// goes ahead.
		/// </summary>
		void CleanProject()
		{
			try
			{
				if (!String.IsNullOrEmpty(XapOptimizerProject.Current.Optimizer.TemporaryStore))
					Directory.Delete(XapOptimizerProject.Current.Optimizer.TemporaryStore, true);
			}
			catch { }
		}

		#endregion

		#region Optimization

		/// <summary>
		/// A daysLeft of 0 selects the expires-tomorrow text and 1 the day-after-tomorrow text. Any
		/// other value, such as 5, is formatted into the general message.
		/// </summary>
		void NagIfNeeded()
		{
			Int32 daysLeft = 0;
			if (XapOptimizerLicensing.NeedToNag(out daysLeft))
			{
				string nagMessage;
				if (daysLeft == 0)
					nagMessage = Properties.Resources.WARN_TRIAL_EXPIRES_TOMORROW;
				else if (daysLeft == 1)
					nagMessage = Properties.Resources.WARN_TRIAL_EXPIRES_DAY_AFTER_TOMORROW;
				else
					nagMessage = String.Format(Properties.Resources.WARN_TRIAL_EXPIRES_FMT, daysLeft);
				App.WriteMessage(nagMessage, true);
			}
		}

		/// <summary>
		/// Shows the optimizing overlay and runs Optimize on a worker. The optimizer's own progress
		/// events are forwarded through worker.ReportProgress, so the progress bar is updated from
		/// the worker's ProgressChanged event.
		/// </summary>
		void Optimize()
		{
			this.NagIfNeeded();

			this.IsOptimizing = true;

			// Optimize using background worker to prevent UI blocking.
			var worker = new BackgroundWorker();
			worker.WorkerReportsProgress = true;
			worker.ProgressChanged += (s, e) =>
				{
					this.OptimizingProgress.Value = e.ProgressPercentage;
				};

			ProgressChangedEventHandler reportProgress = (s, e) =>
				{
					worker.ReportProgress(e.ProgressPercentage);
				};
			worker.RunWorkerCompleted += (s, e) =>
				{
					// Unsubscribing here keeps forwarders from earlier runs from piling up on the
					// same optimizer.
					XapOptimizerProject.Current.Optimizer.ProgressChanged -= reportProgress;
					this.IsOptimizing = false;
					InvokeHandleKnownExceptions(() =>
					{
						// Error is checked before Result is read, because reading Result after a
						// failed run throws.
						if (e.Error != null)
						{
							throw new ApplicationException(Properties.Resources.EXCEPTION_OPTIMIZATION_ERROR, e.Error);
						}

						this.optimizeControl.OptimizationResult = (OptimizationResult)e.Result;
						ContentPlaceholder.Child = this.optimizeControl;
						this.optimizeControl.Initialize();
					});
				};
			
			XapOptimizerProject.Current.Optimizer.ProgressChanged += reportProgress;

			worker.DoWork += (s, e) =>
				{
					try
					{
						// An exception thrown here reaches RunWorkerCompleted as e.Error.
						e.Result = XapOptimizerProject.Current.Optimize();
					}
					catch (Exception exc)
					{
						e.Cancel = true;
						throw exc;
					}
				};

			worker.RunWorkerAsync();
		}

		#endregion

		#region Event Handlers

		private void MainWindow_Closing(object sender, CancelEventArgs e)
		{
			// A false from CloseProject, when the user cancels the prompt or the save dialog,
			// keeps the window open.
			e.Cancel = !CloseProject();
		}

		private void OptionsButton_Click(object sender, RoutedEventArgs e)
		{
			this.GoToOptions();
		}

		private void HelpButton_Click(object sender, RoutedEventArgs e)
		{
			GoToHelp();
		}

		private void AboutButton_Click(object sender, RoutedEventArgs e)
		{
			this.GoToAbout();
		}

		private void HandleClose(object sender, EventArgs e)
		{
			this.GoToMain();
		}

		private void StartButton_Click(object sender, RoutedEventArgs e)
		{
			this.GoToMain();
		}

		static void GoToHelp()
		{
			ExternalActions.OpenUrl(Properties.Resources.HELP_URL, Properties.Resources.HELP_FILE_DESCRIPTION);
		}

		/// <summary>
		/// Each GoTo method checks exactly one of the three toggle buttons and clears the other
		/// two, so the buttons match the panel shown by the transition.
		/// </summary>
		internal void GoToOptions()
		{
			this.AboutButton.IsChecked = false;
			this.OptionsButton.IsChecked = true;
			this.StartButton.IsChecked = false;
			Transitions.TransitionManager.CurrentStrategy.ApplyTransition(this.boxOptions);
		}

		internal void GoToMain()
		{
			this.AboutButton.IsChecked = false;
			this.OptionsButton.IsChecked = false;
			this.StartButton.IsChecked = true;
			Transitions.TransitionManager.CurrentStrategy.ApplyTransition(this.ContentPlaceholder);
		}

		internal void GoToAbout()
		{
			this.AboutButton.IsChecked = true;
			this.OptionsButton.IsChecked = false;
			this.StartButton.IsChecked = false;
			Transitions.TransitionManager.CurrentStrategy.ApplyTransition(this.boxAbout);
		}

		#endregion
	}
}

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using C1.Silverlight.XapOptimizer.Analysis;
using C1.Silverlight.XapOptimizer.UI.Model.Project;
using C1.Silverlight.XapOptimizer.UI.Properties;

namespace C1.Silverlight.XapOptimizer.UI
{
    /// <summary>
    /// A project: a package with its analysis, its pins, and its obfuscation and signing choices.
    /// </summary>
    public class XapOptimizerProject
    {
        private string projectName;
        private bool isSavePending;

        internal XapOptimizerProject(string xapFile)
        {
            Optimizer = new XapOptimizerUI(xapFile);
            ObfuscationContext = new ObfuscationContext();
            SigningContext = new SigningContext();
            PinnedNodes = new List<PinnedNode>();
            projectName = Properties.Resources.PROJECT_UNTITLED;
        }

        /// <summary>
        /// Gets the open project, or null.
        /// </summary>
        public static XapOptimizerProject Current { get; private set; }

        public XapOptimizerUI Optimizer { get; private set; }

        public DependencyAnalysisContextUI DependencyAnalysisContext { get; private set; }

        public ObfuscationContext ObfuscationContext { get; private set; }

        public SigningContext SigningContext { get; private set; }

        public List<PinnedNode> PinnedNodes { get; private set; }

        /// <summary>
        /// Gets the file the project was saved to, or null.
        /// </summary>
        public string ProjectFile { get; private set; }

        /// <summary>
        /// Gets the backup of the input package made by the last optimization, or null.
        /// </summary>
        public string BackupFilePath { get; private set; }

        /// <summary>
        /// Gets the report written by the last optimization.
        /// </summary>
        public string LogFilePath { get; private set; }

        public string ProjectName
        {
            get { return projectName; }
            set { projectName = value; UpdateTitle(); }
        }

        public bool IsSavePending
        {
            get { return isSavePending; }
            set { isSavePending = value; UpdateTitle(); }
        }

        /// <summary>
        /// Starts a new project on a package and analyses it.
        /// </summary>
        /// <param name="xapFile">The package.</param>
        /// <param name="worker">Receives the progress; in the window it runs the analysis.</param>
        /// <param name="synchronous">True analyses on the calling thread, as the command-line tool
        /// does; false runs the analysis on the worker, whose RunWorkerCompleted tells the window.</param>
        public static void Create(string xapFile, BackgroundWorker worker, bool synchronous)
        {
            Start(new XapOptimizerProject(xapFile), worker, synchronous);
        }

        /// <summary>
        /// Opens a saved project and analyses its package on the worker.
        /// </summary>
        public static void LoadFromUI(string projectFile, BackgroundWorker worker)
        {
            Load(projectFile, worker, false);
        }

        /// <summary>
        /// Opens a saved project and analyses its package; see <see cref="Create"/>.
        /// </summary>
        /// <exception cref="System.IO.FileNotFoundException">The project file, or its package
        /// (message "XapFileNotFound", FileName the package), is missing.</exception>
        public static void Load(string projectFile, BackgroundWorker worker, bool synchronous)
        {
            var project = ProjectDocument.Read(projectFile);
            project.ProjectFile = projectFile;
            project.projectName = System.IO.Path.GetFileNameWithoutExtension(projectFile);
            AddToRecentProjects(projectFile);
            Start(project, worker, synchronous);
        }

        private static void Start(XapOptimizerProject project, BackgroundWorker worker, bool synchronous)
        {
            Current = project;
            project.UpdateTitle();
            project.Optimizer.ProgressChanged += (s, e) => worker.ReportProgress(e.ProgressPercentage);
            if (synchronous)
            {
                project.DependencyAnalysisContext = project.Optimizer.Analyze();
            }
            else
            {
                worker.DoWork += (s, e) => project.DependencyAnalysisContext = project.Optimizer.Analyze();
                worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Saves the project and puts it first in the recent projects.
        /// </summary>
        public void Save(string projectFile)
        {
            ProjectDocument.Write(this, projectFile);
            ProjectFile = projectFile;
            projectName = System.IO.Path.GetFileNameWithoutExtension(projectFile);
            IsSavePending = false;
            AddToRecentProjects(projectFile);
        }

        public void Close()
        {
            if (Current == this)
                Current = null;
        }

        /// <summary>
        /// Optimizes the package with the project's pins and choices, backs it up as the settings
        /// say, and writes the details report.
        /// </summary>
        public OptimizationResult Optimize()
        {
            Optimizer.BackupXapFile = Settings.Default.BackupInputFile;
            Optimizer.BackupFolder = Settings.Default.BackupInputFileSubfolder;
            SigningContext.SnToolPath = Settings.Default.SNLocation;
            foreach (var node in DependencyAnalysisContext.TypeDependencyNodes.Cast<DependencyNode>().Concat(DependencyAnalysisContext.XamlDependencyNodes))
            {
                if (PinnedNodes.Any(p => p != null && p.Covers(node)))
                    DependencyHelper.SetRemainOnOptimization(node);
            }
            string backupFilePath;
            var result = Optimizer.Optimize(DependencyAnalysisContext, ObfuscationContext, SigningContext, out backupFilePath);
            BackupFilePath = backupFilePath;
            var log = new LogFileBuilder(Optimizer.XapFilePath, Optimizer.OutputXapFilePath, backupFilePath, result);
            log.SaveLogFile();
            LogFilePath = log.LogFilePath;
            return result;
        }

        public static void RemoveFromRecentProjects(string projectFile)
        {
            var recent = Settings.Default.RecentProjects ?? new StringCollection();
            foreach (var item in recent.Cast<string>().Where(p => String.Equals(p, projectFile, StringComparison.OrdinalIgnoreCase)).ToList())
                recent.Remove(item);
            Settings.Default.RecentProjects = recent;
            Settings.Default.Save();
        }

        private static void AddToRecentProjects(string projectFile)
        {
            RemoveFromRecentProjects(projectFile);
            Settings.Default.RecentProjects.Insert(0, projectFile);
            Settings.Default.Save();
        }

        private void UpdateTitle()
        {
            var app = Application.Current;
            if (Current == this && app != null && app.MainWindow != null && app.Dispatcher.CheckAccess())
                app.MainWindow.Title = String.Format(CultureInfo.CurrentUICulture, Properties.Resources.WINDOW_TITLE_FMT, ProjectName + (IsSavePending ? "*" : ""));
        }
    }
}

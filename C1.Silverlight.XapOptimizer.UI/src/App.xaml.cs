using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using C1.Silverlight.XapOptimizer.UI.Properties;
using C1.Silverlight.XapOptimizer.UI.View;

[assembly: NeutralResourcesLanguage("en")]

namespace C1.Silverlight.XapOptimizer.UI
{
    /// <summary>
    /// The program: the window, or the command-line tool when <see cref="IsXapOptimizerCmd"/> is set.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Gets or sets whether the program runs as the command-line tool.
        /// </summary>
        public static bool IsXapOptimizerCmd { get; set; }

        [STAThread]
        public static void Main()
        {
            ApplyLanguage();
            if (IsXapOptimizerCmd)
            {
                Environment.ExitCode = RunCommandLine(Environment.GetCommandLineArgs().Skip(1).ToArray());
                return;
            }
            Settings.Default.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Language")
                    ApplyLanguage();
            };
            var app = new App();
            app.InitializeComponent();
            app.Run(new MainWindow { Title = UI.Properties.Resources.APP_TITLE });
        }

        private static void ApplyLanguage()
        {
            if (Settings.Default.Language != null)
                Thread.CurrentThread.CurrentUICulture = Settings.Default.Language;
            MyResources.OnCultureChanged();
        }

        /// <summary>
        /// Shows a message: a message box in the window, a line in the command-line tool.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="warning">Whether it warns of a fault rather than informs.</param>
        public static void WriteMessage(string message, bool warning)
        {
            if (IsXapOptimizerCmd)
                Console.WriteLine(UI.Properties.Resources.CMD_MESSAGE_FMT, message);
            else
                MessageBox.Show(message, UI.Properties.Resources.MESSAGEBOX_TITLE, MessageBoxButton.OK,
                    warning ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        /// <summary>
        /// Shows an error that no handler took and keeps the window open: an ApplicationException
        /// carries a message meant for the user, anything else is unexpected.
        /// </summary>
        private void HandleDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            string message = String.IsNullOrEmpty(e.Exception.Message) ? UI.Properties.Resources.EXCEPTION_GENERIC_MESSAGE : e.Exception.Message;
            WriteMessage(e.Exception is ApplicationException ? message
                : String.Format(CultureInfo.CurrentUICulture, UI.Properties.Resources.UNEXPECTED_EXCEPTION_FMT, message), true);
            e.Handled = true;
        }

        /// <summary>
        /// Gets the version of the assembly that holds the type.
        /// </summary>
        public static string GetVersionNumber(Type type)
        {
            return type.Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Gets the cultures the program has strings for.
        /// </summary>
        public IList<CultureInfo> GetAvailableCultures()
        {
            return CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                .Where(c => !c.Equals(CultureInfo.InvariantCulture) && UI.Properties.Resources.ResourceManager.GetResourceSet(c, true, false) != null)
                .ToList();
        }

        /// <summary>
        /// Optimizes a project, or a package with nothing pinned, printing to the console; returns
        /// the exit code.
        /// </summary>
        private static int RunCommandLine(string[] args)
        {
            bool isProject = args.Length == 1 && args[0].EndsWith(".xoproj", StringComparison.OrdinalIgnoreCase);
            if (args.Length < 1 || args.Length > 2 || (args.Length == 2 && args[0].EndsWith(".xoproj", StringComparison.OrdinalIgnoreCase)))
            {
                Console.WriteLine(UI.Properties.Resources.CMD_USAGE);
                return 2;
            }
            try
            {
                var worker = new BackgroundWorker { WorkerReportsProgress = true };
                worker.ProgressChanged += (s, e) => Console.WriteLine(UI.Properties.Resources.CMD_LOADING_STATUS_FMT, e.ProgressPercentage);
                Console.WriteLine(UI.Properties.Resources.CMD_LOADING_STATUS);
                if (isProject)
                    XapOptimizerProject.Load(System.IO.Path.GetFullPath(args[0]), worker, true);
                else
                    XapOptimizerProject.Create(System.IO.Path.GetFullPath(args[0]), worker, true);
                var project = XapOptimizerProject.Current;
                if (args.Length == 2)
                    project.Optimizer.OutputXapFilePath = System.IO.Path.GetFullPath(args[1]);

                Console.WriteLine(UI.Properties.Resources.CMD_OPTIMIZING_STATUS);
                project.Optimizer.ProgressChanged += (s, e) => Console.WriteLine(UI.Properties.Resources.CMD_OPTIMIZING_STATUS_FMT, e.ProgressPercentage);
                var result = project.Optimize();
                Console.WriteLine(UI.Properties.Resources.CMD_XAP_SIZES_FMT, LogFileBuilder.Format(result.XapSizeBefore), LogFileBuilder.Format(result.XapSizeAfter));
                if (!String.IsNullOrEmpty(project.BackupFilePath))
                    Console.WriteLine(UI.Properties.Resources.CMD_BACKUP_FILE_FMT, project.BackupFilePath);
                Console.WriteLine(UI.Properties.Resources.CMD_LOG_FILE_FMT, project.LogFilePath);
                Console.WriteLine(UI.Properties.Resources.CMD_DONE);
                return 0;
            }
            catch (Exception exc)
            {
                Exception known = exc is ApplicationException && exc.InnerException != null ? exc.InnerException : exc;
                Console.WriteLine(UI.Properties.Resources.CMD_ERROR_FMT, MessageHelper.MessageFromKnownException(known) ?? known.Message);
                return 1;
            }
            finally
            {
                if (XapOptimizerProject.Current != null)
                {
                    XapOptimizerProject.Current.Optimizer.CleanUp();
                    XapOptimizerProject.Current.Close();
                }
            }
        }
    }
}

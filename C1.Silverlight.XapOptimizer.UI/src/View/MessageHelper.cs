/*
 * Turns the exceptions that the optimizer raises into messages in the current UI language. An
 * ApplicationException that wraps another exception is unwrapped first. FileException and
 * OptimizationException are then mapped by error code, and a strong name tool failure by crash or
 * exit code. Null means the exception is not known, and callers such as App.RunCommandLine then
 * fall back to the exception's own Message. ExternalActions starts files or addresses through the
 * shell and reports a failure as a warning.
 */
using System;
using System.Globalization;
using C1.Silverlight.XapOptimizer.Exceptions;
using C1.Silverlight.XapOptimizer.Signing;

namespace C1.Silverlight.XapOptimizer.UI.View
{
    /// <summary>
    /// Gives the user's messages for the exceptions the engine throws.
    /// </summary>
    public static class MessageHelper
    {
        /// <summary>
        /// Returns the message for a known exception, or null.
        /// </summary>
        public static string MessageFromKnownException(Exception exception)
        {
            // An ApplicationException wraps the engine's exception, as LogFileBuilder's does.
            if (exception is ApplicationException && exception.InnerException != null)
                return MessageFromKnownException(exception.InnerException);
            // Each check uses an as-cast and returns on a match, so only one branch ever applies.
            var fileException = exception as FileException;
            if (fileException != null)
            {
                switch (fileException.Code)
                {
                    case FileException.ErrorCode.CannotOpenOutputFile:
                        return Format(Properties.Resources.CANNOT_CREATE_OUTPUT_FILE_ERR_FMT, fileException.FilePath);
                    case FileException.ErrorCode.CannotCreateBackup:
                        return Format(Properties.Resources.CANNOT_CREATE_BACKUP_FILE_ERR_FMT, fileException.FilePath);
                    // Every other FileException code gets the log-file message.
                    default:
                        return Format(Properties.Resources.CANNOT_CREATE_LOG_FILE_ERR_FMT, fileException.FilePath);
                }
            }
            var optimizationException = exception as OptimizationException;
            if (optimizationException != null)
            {
                switch (optimizationException.Code)
                {
                    case OptimizationException.ErrorCode.SnkDoesNotExist:
                        return Format(Properties.Resources.SNK_DOES_NOT_EXIST_FMT, optimizationException.Argument);
                    case OptimizationException.ErrorCode.AssemblySnkMissing:
                        return Format(Properties.Resources.ASSEMBLY_SNK_MISSING_ERR_FMT, optimizationException.Argument);
                    case OptimizationException.ErrorCode.CannotFindSnTool:
                        // This message takes no argument.
                        return Properties.Resources.SIGNING_ERROR_CANNOT_FIND_SN_EXE;
                    // Every other OptimizationException code falls back to the generic assembly
                    // message with its Argument.
                    default:
                        return Format(Properties.Resources.CANNOT_OPTIMIZE_ASSEMBLY_ERR_FMT, optimizationException.Argument);
                }
            }
            var snkException = exception as SigningManager.SnkToolErrorException;
            if (snkException != null)
            {
                // Passes the exception's own AssemblyPath. When that is empty, the message just
                // leaves out the assembly.
                return SnkToolMessage(snkException, snkException.AssemblyPath);
            }
            // Null tells the caller to use the exception's own text.
            return null;
        }

        /// <summary>
        /// Returns the message for a failure of the strong name tool, naming the assembly when there is one.
        /// </summary>
        public static string SnkToolMessage(SigningManager.SnkToolErrorException exception, string assembly)
        {
            // A crash message carries only the tool's output. An error message also carries the
            // exit code as argument 1, and when an assembly is given it comes last.
            if (exception.IsCrash)
                return String.IsNullOrEmpty(assembly)
                    ? Format(Properties.Resources.SN_TOOL_CRASH_FMT, exception.Output)
                    : Format(Properties.Resources.SN_TOOL_CRASH_ASSEMBLY_FMT, exception.Output, assembly);
            return String.IsNullOrEmpty(assembly)
                ? Format(Properties.Resources.SN_TOOL_ERROR_FMT, exception.Output, exception.ExitCode)
                : Format(Properties.Resources.SN_TOOL_ERROR_ASSEMBLY_FMT, exception.Output, exception.ExitCode, assembly);
        }

        private static string Format(string format, params object[] args)
        {
            // Uses CurrentUICulture, which App.ApplyLanguage sets from the Language setting, so
            // numbers and text follow the chosen language.
            return String.Format(CultureInfo.CurrentUICulture, format, args);
        }
    }

    /// <summary>
    /// Opens addresses and files outside the program.
    /// </summary>
    public static class ExternalActions
    {
        /// <summary>
        /// Opens the address with the shell; tells the user when that fails.
        /// </summary>
        public static void OpenUrl(string address, string description)
        {
            try
            {
                // UseShellExecute lets a file path such as the log file open in its associated
                // program, just as a web address would.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address) { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                // Reported as a warning instead of being rethrown, so a failed open never ends the
                // program.
                App.WriteMessage(String.Format(CultureInfo.CurrentUICulture, Properties.Resources.ERROR_NAVIGATE_URL_TEXT, description, exc.Message), true);
            }
        }
    }
}

/*
 * Per-user settings kept through ApplicationSettingsBase. Each property reads and writes the base
 * indexer under its own name and casts the stored object. Where a DefaultSettingValue is given,
 * its string is converted to the property's type, so "en" becomes a CultureInfo and "1" becomes an
 * int. App listens to PropertyChanged on Default and applies the UI culture again whenever
 * Language changes.
 */
using System.Collections.Specialized;
using System.Configuration;
using System.Globalization;

namespace C1.Silverlight.XapOptimizer.UI.Properties
{
    /// <summary>
    /// The program's settings, saved per user.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// One shared instance, wrapped by Synchronized so that calls from several threads are
        /// serialized.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The project files opened or saved last, the newest first.
        /// </summary>
        [UserScopedSetting]
        public StringCollection RecentProjects
        {
            // This property has no DefaultSettingValue, so callers must be ready for null until
            // something assigns a collection.
            get { return (StringCollection)this["RecentProjects"]; }
            set { this["RecentProjects"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("en")]
        public CultureInfo Language
        {
            // App.ApplyLanguage copies this value to the thread's CurrentUICulture, and
            // MessageHelper formats text with that culture.
            get { return (CultureInfo)this["Language"]; }
            set { this["Language"] = value; }
        }

        /// <summary>
        /// Stored and shown only: nothing checks for updates.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AutomaticUpdates
        {
            get { return (bool)this["AutomaticUpdates"]; }
            set { this["AutomaticUpdates"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int TransitionIndex
        {
            get { return (int)this["TransitionIndex"]; }
            set { this["TransitionIndex"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ShowTips
        {
            get { return (bool)this["ShowTips"]; }
            set { this["ShowTips"] = value; }
        }

        /// <summary>
        /// The path of the strong name tool.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SNLocation
        {
            // Empty until the user sets it.
            get { return (string)this["SNLocation"]; }
            set { this["SNLocation"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool BackupInputFile
        {
            get { return (bool)this["BackupInputFile"]; }
            set { this["BackupInputFile"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("backup")]
        public string BackupInputFileSubfolder
        {
            // A folder name, kept apart from BackupInputFile so it still holds its value while
            // backups are off.
            get { return (string)this["BackupInputFileSubfolder"]; }
            set { this["BackupInputFileSubfolder"] = value; }
        }
    }
}

// Host stand-in: the host program's small classes that the plug-in uses, in the host's namespaces. The host
// itself (an ERP-style platform) is not here; these only let the plug-in's code run.
using System;
using System.Collections.Generic;
using System.IO;

namespace OBRIVIA
{
    public static class Config
    {
        // The host's application settings; here they are read from the environment.
        public static AppSettingsCollection AppSettings { get; } = new AppSettingsCollection();
    }

    public class AppSettingsCollection
    {
        public bool Contains(string key) => Environment.GetEnvironmentVariable(key) != null;

        public AppSetting this[string key] => Contains(key) ? new AppSetting { Value = Environment.GetEnvironmentVariable(key) } : null;
    }

    public class AppSetting
    {
        public string Value { get; set; }
    }
}

namespace OBRIVIA.Exceptions
{
    public enum ErrorCodes { InsertDenied }

    public class LocalizedException : Exception
    {
        public enum SeverityTypes { Critical }

        public LocalizedException(string message, SeverityTypes severity = SeverityTypes.Critical) : base(message) { }

        public LocalizedException(ErrorCodes code, SeverityTypes severity) : base(code.ToString()) { }
    }
}

namespace OBRIVIA.Localization
{
    public enum eTranslation_Areas { CTL, Processes }

    public class Translator
    {
        // No translations here: the key comes back.
        public string Translate(string key, eTranslation_Areas area) => key;
    }
}

namespace OBRIVIA.Security
{
    public class Impersonate
    {
        // Nothing to do off Windows.
        public void startImpersonation() { }

        public void undoImpersonation() { }
    }

    // The host's token for the signed-in user, handed to every process.
    public class ConfToken
    {
        public ConfToken(string documentFolder) => DocumentFolder = documentFolder;

        public string DocumentFolder { get; }

        public string MapDocumentPath(string path) => Path.Combine(DocumentFolder, path);
    }
}

namespace OBRIVIA.Reporting
{
    public enum eReportModes { PDF }
}

namespace OBRIVIA.Utilities.General
{
    public class BaseCollection : Dictionary<string, object> { }

    public static class Util
    {
        public static bool IsBlank(object value) => value == null || value == DBNull.Value || string.IsNullOrWhiteSpace(value.ToString());
    }
}

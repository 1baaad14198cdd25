/*
 * Each line carries the local time to the millisecond, the category and the source. The file path
 * is read from the settings on every write, and the lock keeps lines from different threads whole
 * in the file.
 */
using System;
using System.IO;
using System.Linq;
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.Library;

namespace TALTALOR.Common.Logging
{
    public enum LogCategory
    {
        EXCHANGE,
        ERROR,
        SWAP,
        WARNING,
        DevCheckpoint,
        Error,
        Normal,
        Perf,
        Production,
    }

    /// <summary>
    /// Writes log lines to the file System.Log.File; WriteIfEnabled skips the categories listed in System.Log.Disabled.
    /// </summary>
    public static class Log
    {
        private static readonly object mLock = new object();

        private static IConfigurationClientService Configuration => ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service;

        public static void Write(LogCategory category, string source, string message)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{category}] {source}: {message}{Environment.NewLine}";
            lock (mLock)
                File.AppendAllText(Configuration.GetParameterValue("System.Log.File", "TALTALOR.log"), line);
        }

        public static void WriteIfEnabled(LogCategory category, string source, string format, params object[] args)
        {
            // The list is read on each call, so an edit takes effect at once; names are trimmed
            // and matched case-sensitively to the enum names, as in "Perf, DevCheckpoint".
            string[] disabled = Configuration.GetParameterValue("System.Log.Disabled", string.Empty).Split(',');
            if (disabled.Any(name => name.Trim() == category.ToString()))
                return;
            // With no arguments the text is written as it is, so braces in it don't make
            // string.Format throw.
            Write(category, source, args.Length > 0 ? string.Format(format, args) : format);
        }
    }
}

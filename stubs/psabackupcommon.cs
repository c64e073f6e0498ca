// Stand-in for the panel's psabackupcommon library: the session log, the profile log and temp names.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace psabackupcommon
{
    public class Singleton<T> where T : new()
    {
        public static T Instance { get; } = new T();
    }

    public static class CommonEnv
    {
        /// <summary>
        /// A new unique path under the temp folder; the folder itself is not created.
        /// </summary>
        public static string GetTempDirName(string prefix)
        {
            return Path.Combine(Path.GetTempPath(), prefix + "-" + Guid.NewGuid().ToString("N"));
        }
    }

    /// <summary>
    /// Writes a start line and an end line with the elapsed time of each action to the profile log.
    /// </summary>
    public class ProfLogger
    {
        public enum ActionType { OTHER }

        string m_file;
        string m_appName;

        public void Init(string file, string appName)
        {
            m_file = file;
            m_appName = appName;
        }

        public class Action : IDisposable
        {
            readonly Stopwatch m_watch = Stopwatch.StartNew();
            readonly string m_name;

            public Action(ActionType type, string name, string details)
            {
                m_name = $"{type} {name}";
                Write($"start {m_name}: {details}");
            }

            public void Dispose()
            {
                Write($"end {m_name}: {m_watch.ElapsedMilliseconds} ms");
            }

            static void Write(string line)
            {
                ProfLogger logger = Singleton<ProfLogger>.Instance;
                File.AppendAllText(logger.m_file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {logger.m_appName} {line}{Environment.NewLine}");
            }
        }
    }
}

namespace psabackupcommon.Logger
{
    /// <summary>
    /// Lines go to the session's backup.log while a session is open, and to standard error: errors
    /// and warnings always, debug from verbosity 3 up. Registered errors and warnings are counted in
    /// the execute result.
    /// </summary>
    public static class Logger
    {
        internal static int Level = 2;
        internal static string LogFile;
        internal static readonly List<string> Errors = new List<string>();
        internal static readonly List<string> Warnings = new List<string>();

        public static void Error(string message, Exception ex = null)
        {
            Write("ERROR", ex == null ? message : message + Environment.NewLine + ex, true);
        }

        public static void Warning(string message)
        {
            Write("WARNING", message, true);
        }

        public static void Debug(string message, string details = null)
        {
            Write("DEBUG", details == null ? message : message + Environment.NewLine + details, Level >= 3);
        }

        public static void RegisterError(Exception ex)
        {
            Errors.Add(ex.Message);
            Error(ex.Message);
        }

        public static void IgnoreError(Exception ex)
        {
            Debug(ex.Message);
        }

        static void Write(string kind, string message, bool toConsole)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {kind}: {message}";
            if ( toConsole )
                Console.Error.WriteLine(line);
            if ( LogFile != null )
                File.AppendAllText(LogFile, line + Environment.NewLine);
        }
    }
}

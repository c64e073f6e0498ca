// Stand-in for the panel's psadumpagent library: the dump parameters, the execute result and the
// dump repository that exports a finished dump.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using PsaFactory;
using psabackupcommon.Logger;
using psarepository;

namespace psadumpagent
{
    public enum DumpMailContentMode { NATIVE, INDEPENDENT }

    public enum DumpMsSqlFormat { NATIVE, SCRIPT, NATIVE_LOCAL_SCRIPT_REMOTE, NATIVE_IF_POSSIBLE }

    public enum DumpConfigurationMode { ALL, ONLY_MAIL, ONLY_HOSTING, ONLY_DATABASE }

    public class ExportTarget
    {
        public enum TargetType { FILE, SERVER }

        public TargetType Target;
        public long SplitSize;
        public string Url;
        public string Login;
        public string Password;
        public bool PassiveMode;
        public bool Ftps;
    }

    public class DumpParams
    {
        public string m_sessionPath;
        public int m_verboseLevel;
        public string m_backupProfileId;
        public string m_backupProfileName = "backup";
        public string m_incrementalCreationDate;
        public string m_lastIncrementFile;
        public string m_lastIndexPath;
        public string m_backupOwnerGuid;
        public string m_backupOwnerType;
        public string m_description;
        public string m_extensionId;
        public string m_extensionContextFile;
        public bool m_dumpDBContent = true;
        public bool m_dumpMailContent = true;
        public bool m_dumpSkinContent;
        public bool m_dumpDomainContent = true;
        public string m_repositoryUrl;
        public string m_repositoryLogin;
        public string m_repositoryPassword;
        public bool m_FTPPassiveMode;
        public bool ConfigurationOnly;
        public bool m_suspend;
        public bool m_donnotCompress;
        public bool m_keepLocalBackup;
        public bool m_keepLocalBackupIfExportFailed;
        public DumpMailContentMode? m_dumpMailContentMode;
        public DumpMsSqlFormat? m_msSqlDumpFormat;
        public DumpConfigurationMode m_dumpConfigurationMode;
        public long m_splitSize;
        public List<string> m_excludePatterns = new List<string>();
        public ExportTarget ExportTarget;

        public List<string> ExtensionMarkers
        {
            get { return string.IsNullOrEmpty(m_extensionId) ? new List<string>() : new List<string> { m_extensionId }; }
        }
    }

    public static class DumpStatus
    {
        public static bool LocalDumpCreated;
        public static bool ExportDumpCreated;
    }

    public abstract class DumpEnv
    {
        public DumpParams Params { get; }
        public DumpRepository Repository { get; }

        protected DumpEnv(DumpParams dumpParams)
        {
            Params = dumpParams;
            Repository = new DumpRepository(this);
        }

        /// <summary>
        /// (server name, operation, the selected object ids joined by ",", owner guid).
        /// </summary>
        public abstract Tuple<string, string, string, string> GetMainDumpInfo();

        public void addWarning(string message)
        {
            Logger.Warnings.Add(message);
            Logger.Warning(message);
        }

        public void addDebug(string message)
        {
            Logger.Debug(message);
        }

        /// <summary>
        /// "error" when the flag is set, "warnings" when any error or warning was registered, else
        /// "success"; with a session, writes it to migration.result with the dump flags and one line
        /// per registered error and warning.
        /// </summary>
        public static string writeExecuteResult(string sessionPath, bool error)
        {
            string status = error ? "error" : Logger.Errors.Count + Logger.Warnings.Count > 0 ? "warnings" : "success";
            if ( !string.IsNullOrEmpty(sessionPath) ) {
                List<string> lines = new List<string> {
                    "status: " + status,
                    "local-dump-created: " + DumpStatus.LocalDumpCreated,
                    "export-dump-created: " + DumpStatus.ExportDumpCreated
                };
                lines.AddRange(Logger.Errors.ConvertAll(e => "error: " + e));
                lines.AddRange(Logger.Warnings.ConvertAll(w => "warning: " + w));
                File.WriteAllLines(Path.Combine(sessionPath, "migration.result"), lines);
            }
            return status;
        }
    }

    /// <summary>
    /// The dump agent's repository, and the export of its dump to Params.ExportTarget.
    /// </summary>
    public class DumpRepository
    {
        readonly DumpEnv m_env;
        Repository m_destination;
        string m_dumpName;
        readonly List<string> m_written = new List<string>();
        readonly List<string> m_exported = new List<string>();

        public DumpRepository(DumpEnv env)
        {
            m_env = env;
        }

        public Repository Repository { get; internal set; }
        public bool HasExportFinished { get; private set; }
        public bool HasExportFailed { get; private set; }
        public string ExportError { get; private set; }

        /// <summary>
        /// Writes the packed dump to the target: its file name with the dump's stamps before the
        /// extension, or the dump's own name when the target is a folder. A failure is recorded, not thrown.
        /// </summary>
        public void ExportFile(string name)
        {
            m_dumpName = name;
            ExportTarget target = m_env.Params.ExportTarget;
            try {
                string dir;
                string file;
                Repository.DecomposeUrl(target.Url, out dir, out file);
                if ( target.Target == ExportTarget.TargetType.FILE && Directory.Exists(target.Url) ) {
                    dir = target.Url;
                    file = "";
                }
                string stamps = Regex.Match(name, @"_info(_\d{10}(_\d{10})?)\.xml$").Groups[1].Value;
                m_destination = new Repository(m_env.Params.m_verboseLevel > 0);
                m_destination.Connect(dir, target.Login, Psafactory.psa.DecryptPassword(target.Password), target.PassiveMode);
                Repository.ExportToRepo(name, m_destination, "", file == "" ? "" : Path.GetFileNameWithoutExtension(file) + stamps, Path.GetExtension(file),
                    0, target.SplitSize, m_written, null, false);
                m_exported.AddRange(m_written.ConvertAll(written => Path.Combine(dir, written)));
            }
            catch ( Exception ex ) {
                HasExportFailed = true;
                ExportError = $"Cannot export dump '{name}' to '{target.Url}': {ex.Message}";
            }
        }

        /// <summary>
        /// Removes the local dump unless it is to be kept.
        /// </summary>
        public void FinishExport()
        {
            HasExportFinished = true;
            m_destination?.Disconnect();
            if ( !m_env.Params.m_keepLocalBackup && !(HasExportFailed && m_env.Params.m_keepLocalBackupIfExportFailed) )
                Repository.DeleteDump(m_dumpName);
        }

        /// <summary>
        /// Removes what this export wrote.
        /// </summary>
        public void CancelExport()
        {
            if ( m_destination != null ) {
                m_written.ForEach(m_destination.Remove);
                m_destination.Disconnect();
            }
        }

        public List<string> GetExportedFiles()
        {
            return m_exported;
        }
    }
}

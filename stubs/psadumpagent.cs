// Stand-in for the panel's psadumpagent library: the dump parameters, the execute result and the
// dump repository that exports a finished dump.
using System;
using System.Collections.Generic;
using System.IO;
using psabackupcommon.Logger;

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

    public class DumpRepository
    {
        readonly DumpEnv m_env;

        public DumpRepository(DumpEnv env)
        {
            m_env = env;
        }

        public psarepository.Repository Repository { get; internal set; }
        public bool HasExportFinished { get; private set; }
        public bool HasExportFailed { get; private set; }
        public string ExportError { get; private set; }

        public void ExportFile(string name)
        {
            throw new NotImplementedException("DumpRepository.ExportFile");
        }

        public void FinishExport()
        {
            throw new NotImplementedException("DumpRepository.FinishExport");
        }

        public void CancelExport()
        {
            throw new NotImplementedException("DumpRepository.CancelExport");
        }

        public List<string> GetExportedFiles()
        {
            throw new NotImplementedException("DumpRepository.GetExportedFiles");
        }
    }
}

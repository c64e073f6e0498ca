// Stand-in for the panel's psarepository library: dump repositories in a local folder or on an FTP
// server, the URL helpers and the session log.
using System;
using System.Collections.Generic;
using System.IO;
using psabackupcommon.Logger;

namespace psarepository
{
    public class IncrementalBase
    {
        public string fullDumpTimestamp;
        public string lastIncrementFile;
    }

    public class Repository
    {
        public Repository(bool verbose)
        {
        }

        /// <summary>
        /// Opens the session's log: backup.log in sessionPath (none without a session path).
        /// </summary>
        public static void InitSession(string sessionPath, int logLevel)
        {
            Logger.Level = logLevel;
            if ( !string.IsNullOrEmpty(sessionPath) ) {
                Directory.CreateDirectory(sessionPath);
                Logger.LogFile = Path.Combine(sessionPath, "backup.log");
            }
            Logger.Debug($"Session '{sessionPath}' opened with log level {logLevel}");
        }

        public static void UnInitSession()
        {
            Logger.LogFile = null;
        }

        public static string GetHostFromUrl(string url) { throw new NotImplementedException("Repository.GetHostFromUrl"); }
        public static string GetPortFromUrl(string url) { throw new NotImplementedException("Repository.GetPortFromUrl"); }
        public static string GetLoginFromUrl(string url) { throw new NotImplementedException("Repository.GetLoginFromUrl"); }
        public static string GetPasswordFromUrl(string url) { throw new NotImplementedException("Repository.GetPasswordFromUrl"); }
        public static string GetRelativePathFromUrl(string url) { throw new NotImplementedException("Repository.GetRelativePathFromUrl"); }
        public static string EraseCredentialsFromUrl(string url) { throw new NotImplementedException("Repository.EraseCredentialsFromUrl"); }
        public static void DecomposeUrl(string url, out string dir, out string file) { throw new NotImplementedException("Repository.DecomposeUrl"); }

        public void Connect(string url, string login, string password, bool passive = false) { throw new NotImplementedException("Repository.Connect"); }
        public void ConnectToStd(string url, string login, string password) { throw new NotImplementedException("Repository.ConnectToStd"); }
        public void Disconnect() { throw new NotImplementedException("Repository.Disconnect"); }
        public string getRepositoryUrl() { throw new NotImplementedException("Repository.getRepositoryUrl"); }
        public void EnableFeedbackReport() { throw new NotImplementedException("Repository.EnableFeedbackReport"); }
        public void ConvertLocalDump(string name) { throw new NotImplementedException("Repository.ConvertLocalDump"); }
        public void CheckDump(string name, bool skipContentValidation) { throw new NotImplementedException("Repository.CheckDump"); }
        public void SyncCache(string name, bool force) { throw new NotImplementedException("Repository.SyncCache"); }
        public void AddContentIndexFileToRepository(string indexName, string file, string dir, string dumpName) { throw new NotImplementedException("Repository.AddContentIndexFileToRepository"); }
        public void DeleteDump(string name) { throw new NotImplementedException("Repository.DeleteDump"); }
        public void ExtractIndexFromPackedDump(string file, string outDir) { throw new NotImplementedException("Repository.ExtractIndexFromPackedDump"); }

        public IncrementalBase GetIncrementalBase(string profile, string server, string operation, string objectIds, List<string> markers, bool localRepo)
        {
            throw new NotImplementedException("Repository.GetIncrementalBase");
        }

        public void ExportToRepo(string dump, Repository destRepo, string destDir, string destName, string ext, int unused, long splitSize, List<string> outputFiles, object unusedToo, bool includeIncrements)
        {
            throw new NotImplementedException("Repository.ExportToRepo");
        }
    }
}

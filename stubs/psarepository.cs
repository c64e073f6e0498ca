// Stand-in for the panel's psarepository library: dump repositories in a local folder or in an FTP
// folder (through FluentFTP), the URL helpers, packing dumps into split parts, incremental bases,
// and the session log.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FluentFTP;
using psabackupcommon;
using psabackupcommon.Logger;

namespace psarepository
{
    public class IncrementalBase
    {
        public string fullDumpTimestamp;
        public string lastIncrementFile;
    }

    /// <summary>
    /// A dump is an info file "&lt;profile&gt;_info_&lt;stamp&gt;.xml" (an increment:
    /// "&lt;profile&gt;_info_&lt;base stamp&gt;_&lt;stamp&gt;.xml") with its content folder of the same
    /// name beside it; a packed dump is one zip of both, maybe split into parts "&lt;name&gt;001", ...
    /// </summary>
    public class Repository
    {
        static readonly Regex s_url = new Regex(@"^(?<scheme>ftps?)://(?<credentials>(?<login>[^:@/]*)(:(?<password>[^@/]*))?@)?(?<host>[^:/]+)(:(?<port>\d+))?(?<path>/.*)?$", RegexOptions.IgnoreCase);
        internal static readonly Regex InfoName = new Regex(@"_info_\d{10}(_\d{10})?\.xml$");

        string m_url;
        string m_root;
        FtpClient m_ftp;
        static string s_cache;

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

        /// <summary>
        /// Closes the session's log and removes the files that repositories fetched or packed.
        /// </summary>
        public static void UnInitSession()
        {
            Logger.LogFile = null;
            if ( s_cache != null && Directory.Exists(s_cache) )
                Directory.Delete(s_cache, true);
        }

        static Group UrlPart(string url, string part)
        {
            return s_url.Match(url ?? "").Groups[part];
        }

        public static string GetHostFromUrl(string url) { return UrlPart(url, "host").Value; }
        public static string GetPortFromUrl(string url) { return UrlPart(url, "port").Value; }
        public static string GetLoginFromUrl(string url) { return Uri.UnescapeDataString(UrlPart(url, "login").Value); }
        public static string GetPasswordFromUrl(string url) { return Uri.UnescapeDataString(UrlPart(url, "password").Value); }
        public static string GetRelativePathFromUrl(string url) { return UrlPart(url, "path").Value; }

        public static string EraseCredentialsFromUrl(string url)
        {
            Group credentials = UrlPart(url, "credentials");
            return credentials.Success ? url.Remove(credentials.Index, credentials.Length) : url;
        }

        /// <summary>
        /// Splits a URL or a local path at its last '/'.
        /// </summary>
        public static void DecomposeUrl(string url, out string dir, out string file)
        {
            int slash = url.LastIndexOf('/');
            dir = slash < 0 ? "" : url.Substring(0, slash);
            file = url.Substring(slash + 1);
        }

        /// <summary>
        /// A local folder, or an ftp:// or ftps:// (explicit TLS) folder; a login or password not given
        /// is taken from the URL.
        /// </summary>
        public void Connect(string url, string login, string password, bool passive = false)
        {
            m_url = url;
            Match match = s_url.Match(url ?? "");
            if ( !match.Success ) {
                m_root = Path.GetFullPath(string.IsNullOrEmpty(url) ? "." : url);
                return;
            }
            m_root = "/" + match.Groups["path"].Value.Trim('/');
            m_ftp = new FtpClient(match.Groups["host"].Value,
                string.IsNullOrEmpty(login) ? GetLoginFromUrl(url) : login,
                string.IsNullOrEmpty(password) ? GetPasswordFromUrl(url) : password,
                match.Groups["port"].Success ? int.Parse(match.Groups["port"].Value) : 0);
            m_ftp.Config.DataConnectionType = passive ? FtpDataConnectionType.AutoPassive : FtpDataConnectionType.AutoActive;
            if ( match.Groups["scheme"].Value.ToLowerInvariant() == "ftps" )
                m_ftp.Config.EncryptionMode = FtpEncryptionMode.Explicit;
            m_ftp.Connect();
            Logger.Debug($"Connected to '{getRepositoryUrl()}'");
        }

        /// <summary>
        /// Connect, with the password from REPOSITORY_PASSWORD when none is given.
        /// </summary>
        public void ConnectToStd(string url, string login, string password)
        {
            Connect(url, login, string.IsNullOrEmpty(password) ? Environment.GetEnvironmentVariable("REPOSITORY_PASSWORD") : password);
        }

        public void Disconnect()
        {
            m_ftp?.Dispose();
            m_ftp = null;
        }

        public string getRepositoryUrl()
        {
            return EraseCredentialsFromUrl(m_url);
        }

        /// <summary>
        /// The panel's report to its maker: nothing is sent.
        /// </summary>
        public void EnableFeedbackReport()
        {
        }

        /// <summary>
        /// Dumps already have the only format there is: this checks that the info file is there and reads.
        /// </summary>
        public void ConvertLocalDump(string name)
        {
            LoadInfo(name);
        }

        /// <summary>
        /// Every archive that the info file lists is there and, unless skipped, holds the indexed files
        /// with their sizes.
        /// </summary>
        public void CheckDump(string name, bool skipContentValidation)
        {
            List<string> problems = new List<string>();
            foreach ( XElement archive in LoadInfo(name).Elements("archive") ) {
                string archiveName = Path.ChangeExtension(name, null) + "/" + archive.Attribute("name").Value;
                if ( !Exists(archiveName) ) {
                    problems.Add($"'{archiveName}' is missing");
                    continue;
                }
                if ( skipContentValidation )
                    continue;
                using ( ZipArchive zip = ZipFile.OpenRead(Fetch(archiveName)) ) {
                    foreach ( XElement file in archive.Elements("file") ) {
                        ZipArchiveEntry entry = zip.GetEntry(file.Attribute("path").Value);
                        if ( entry == null || entry.Length != (long)file.Attribute("size") )
                            problems.Add($"'{file.Attribute("path").Value}' of '{archiveName}' is missing or has another size");
                    }
                }
            }
            if ( problems.Count > 0 )
                throw new ApplicationException(string.Join("; ", problems));
        }

        public void SyncCache(string name, bool force)
        {
            if ( !Exists(name) )
                throw new ApplicationException($"'{name}' is not in the repository");
        }

        public void AddContentIndexFileToRepository(string indexName, string file, string dir, string dumpName)
        {
            Put(file, Path.Combine(dir, dumpName, indexName));
        }

        /// <summary>
        /// An info file with its content folder, or a packed dump with its parts.
        /// </summary>
        public void DeleteDump(string name)
        {
            if ( InfoName.IsMatch(name) ) {
                Remove(name);
                Remove(Path.ChangeExtension(name, null));
            }
            else
                Parts(name).ForEach(Remove);
        }

        /// <summary>
        /// The newest full dump with that identity (packed ones too when the repository is not the
        /// local one), with its newest increment's file, else its own; null when there is none.
        /// </summary>
        public IncrementalBase GetIncrementalBase(string profile, string server, string operation, string objectIds, List<string> markers, bool localRepo)
        {
            string identity = string.Join("|", profile, server, operation, objectIds, string.Join(",", markers));
            List<Tuple<string, XElement>> dumps = new List<Tuple<string, XElement>>();
            foreach ( string file in List("", false) ) {
                if ( InfoName.IsMatch(file) )
                    dumps.Add(Tuple.Create(file, LoadInfo(file)));
                else if ( !localRepo && Regex.IsMatch(file, @"\.zip(001)?$") ) {
                    string name = Regex.Replace(file, "001$", "");
                    using ( ZipArchive zip = ZipFile.OpenRead(FetchPacked(name)) ) {
                        ZipArchiveEntry entry = PackedInfo(zip);
                        if ( entry != null )
                            dumps.Add(Tuple.Create(name, XDocument.Load(entry.Open()).Root));
                    }
                }
            }
            List<Tuple<string, XElement>> same = dumps
                .Where(d => identity == string.Join("|", new[] { "profile", "server", "operation", "objects", "markers" }.Select(a => (string)d.Item2.Attribute(a))))
                .OrderBy(d => (string)d.Item2.Attribute("created"), StringComparer.Ordinal).ToList();
            Tuple<string, XElement> full = same.LastOrDefault(d => (string)d.Item2.Attribute("base") == "");
            if ( full == null )
                return null;
            string stamp = (string)full.Item2.Attribute("created");
            return new IncrementalBase {
                fullDumpTimestamp = stamp,
                lastIncrementFile = (same.LastOrDefault(d => (string)d.Item2.Attribute("base") == stamp) ?? full).Item1
            };
        }

        /// <summary>
        /// The info file of a packed dump: the newest one when it holds increments too.
        /// </summary>
        static ZipArchiveEntry PackedInfo(ZipArchive zip)
        {
            return zip.Entries.Where(e => InfoName.IsMatch(e.FullName)).OrderBy(e => e.FullName, StringComparer.Ordinal).LastOrDefault();
        }

        public void ExtractIndexFromPackedDump(string file, string outDir)
        {
            using ( ZipArchive zip = ZipFile.OpenRead(FetchPacked(file)) ) {
                ZipArchiveEntry entry = PackedInfo(zip);
                if ( entry == null )
                    throw new ApplicationException($"'{file}' holds no dump");
                Directory.CreateDirectory(outDir);
                entry.ExtractToFile(Path.Combine(outDir, Path.GetFileName(entry.FullName)), true);
            }
        }

        /// <summary>
        /// Packs the dump (a packed dump is taken as it is) and writes it to destRepo as destName + ext
        /// (the dump's own name and .zip when both are empty), in parts of splitSize bytes when it is
        /// larger; each name written is added to outputFiles.
        /// </summary>
        public void ExportToRepo(string dump, Repository destRepo, string destDir, string destName, string ext, int unused, long splitSize, List<string> outputFiles, object unusedToo, bool includeIncrements)
        {
            string packed = InfoName.IsMatch(dump) ? Pack(dump, includeIncrements) : FetchPacked(dump);
            string name = string.IsNullOrEmpty(destName + ext) ? Path.ChangeExtension(Path.GetFileName(dump), ".zip") : destName + ext;
            if ( splitSize <= 0 || new FileInfo(packed).Length <= splitSize ) {
                destRepo.Put(packed, Path.Combine(destDir, name));
                outputFiles.Add(name);
                return;
            }
            byte[] buffer = new byte[Math.Min(splitSize, 1 << 20)];
            using ( FileStream input = File.OpenRead(packed) ) {
                for ( int index = 1; input.Position < input.Length; index++ ) {
                    string part = name + index.ToString("000");
                    string local = Path.Combine(Cache(), part);
                    using ( FileStream output = File.Create(local) ) {
                        int read;
                        for ( long left = splitSize; left > 0 && (read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0; left -= read )
                            output.Write(buffer, 0, read);
                    }
                    destRepo.Put(local, Path.Combine(destDir, part));
                    File.Delete(local);
                    outputFiles.Add(part);
                }
            }
        }

        /// <summary>
        /// One zip of the dump's info file and content folder; with includeIncrements, of an
        /// increment's full dump and every increment up to it too.
        /// </summary>
        string Pack(string dump, bool includeIncrements)
        {
            List<string> dumps = new List<string> { dump };
            Match increment = Regex.Match(dump, @"^(?<full>.*_info_\d{10})_\d{10}\.xml$");
            if ( includeIncrements && increment.Success ) {
                Regex chain = new Regex("^" + Regex.Escape(increment.Groups["full"].Value) + @"_\d{10}\.xml$");
                dumps = List(Path.GetDirectoryName(dump), false).Where(f => chain.IsMatch(f) && string.CompareOrdinal(f, dump) <= 0).OrderBy(f => f, StringComparer.Ordinal).ToList();
                dumps.Insert(0, increment.Groups["full"].Value + ".xml");
            }
            string packed = Path.Combine(Cache(), Guid.NewGuid().ToString("N") + ".zip");
            using ( ZipArchive zip = ZipFile.Open(packed, ZipArchiveMode.Create) ) {
                foreach ( string name in dumps ) {
                    zip.CreateEntryFromFile(Fetch(name), name);
                    foreach ( string file in List(Path.ChangeExtension(name, null), true) )
                        zip.CreateEntryFromFile(Fetch(file), file);
                }
            }
            return packed;
        }

        /// <summary>
        /// A local path that holds the packed dump, its parts joined.
        /// </summary>
        string FetchPacked(string name)
        {
            List<string> parts = Parts(name);
            if ( parts.Count == 1 && parts[0] == name )
                return Fetch(name);
            if ( parts.Count == 0 )
                throw new FileNotFoundException($"'{name}' is not in '{getRepositoryUrl()}'");
            string joined = Path.Combine(Cache(), Guid.NewGuid().ToString("N") + ".zip");
            using ( FileStream output = File.Create(joined) ) {
                foreach ( string part in parts ) {
                    using ( FileStream input = File.OpenRead(Fetch(part)) )
                        input.CopyTo(output);
                }
            }
            return joined;
        }

        internal XElement LoadInfo(string name)
        {
            return XDocument.Load(Fetch(name)).Root;
        }

        /// <summary>
        /// The packed dump itself, or its parts in order.
        /// </summary>
        List<string> Parts(string name)
        {
            if ( Exists(name) )
                return new List<string> { name };
            Regex part = new Regex("^" + Regex.Escape(name) + @"\d{3}$");
            return List(Path.GetDirectoryName(name), false).Where(f => part.IsMatch(f)).OrderBy(f => f, StringComparer.Ordinal).ToList();
        }

        static string Cache()
        {
            if ( s_cache == null )
                Directory.CreateDirectory(s_cache = CommonEnv.GetTempDirName("torvovio-repository"));
            return s_cache;
        }

        string Remote(string name)
        {
            return m_root.TrimEnd('/') + "/" + name;
        }

        /// <summary>
        /// A local path that holds the repository's file (downloaded into a cache from FTP).
        /// </summary>
        internal string Fetch(string name)
        {
            if ( m_ftp == null )
                return Path.Combine(m_root, name);
            string local = Path.Combine(Cache(), name);
            m_ftp.DownloadFile(local, Remote(name));
            return local;
        }

        internal void Put(string localFile, string name)
        {
            if ( m_ftp != null ) {
                m_ftp.UploadFile(localFile, Remote(name), FtpRemoteExists.Overwrite, true);
                return;
            }
            string target = Path.Combine(m_root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(localFile, target, true);
        }

        internal bool Exists(string name)
        {
            return m_ftp != null ? m_ftp.FileExists(Remote(name)) : File.Exists(Path.Combine(m_root, name));
        }

        /// <summary>
        /// The files in a folder of the repository (all levels when recursive), relative to the repository.
        /// </summary>
        internal List<string> List(string dir, bool recursive)
        {
            if ( m_ftp != null ) {
                if ( !m_ftp.DirectoryExists(Remote(dir)) )
                    return new List<string>();
                return m_ftp.GetListing(Remote(dir), recursive ? FtpListOption.Recursive : FtpListOption.Auto)
                    .Where(item => item.Type == FtpObjectType.File)
                    .Select(item => item.FullName.Substring(m_root.TrimEnd('/').Length + 1)).ToList();
            }
            string local = Path.Combine(m_root, dir);
            if ( !Directory.Exists(local) )
                return new List<string>();
            return Directory.GetFiles(local, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Select(file => Path.GetRelativePath(m_root, file)).ToList();
        }

        /// <summary>
        /// Removes a file, or a folder with all it holds.
        /// </summary>
        internal void Remove(string name)
        {
            if ( m_ftp != null ) {
                if ( m_ftp.DirectoryExists(Remote(name)) )
                    m_ftp.DeleteDirectory(Remote(name));
                else if ( m_ftp.FileExists(Remote(name)) )
                    m_ftp.DeleteFile(Remote(name));
                return;
            }
            string local = Path.Combine(m_root, name);
            if ( Directory.Exists(local) )
                Directory.Delete(local, true);
            else
                File.Delete(local);
        }
    }
}

// Stand-in for the panel's psa9dumpagent library: the dump agent. It reads the host folder named by
// ZALNOTOR_ROOT (zalnotor.xml and the content folders beside it) and writes dumps into the local
// repository; the panel's database, mail and web servers are not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PsaFactory;
using psabackupcommon;
using psabackupcommon.Logger;
using psadumpagent;

namespace psa9dumpagent
{
    public class PsaDumpEnv : DumpEnv
    {
        readonly string m_root;
        readonly XElement m_host;
        readonly List<XElement> m_selected = new List<XElement>();
        readonly List<XElement> m_excluded = new List<XElement>();
        string m_operation = "";
        bool m_server;

        public string MainDumpFileName { get; private set; }

        public PsaDumpEnv(DumpParams dumpParams) : base(dumpParams)
        {
            m_root = Environment.GetEnvironmentVariable("ZALNOTOR_ROOT");
            if ( string.IsNullOrEmpty(m_root) )
                throw new ApplicationException("ZALNOTOR_ROOT is not set: it names the host folder that holds zalnotor.xml");
            m_host = XDocument.Load(Path.Combine(m_root, "zalnotor.xml")).Root;

            psarepository.Repository repository = new psarepository.Repository(dumpParams.m_verboseLevel > 0);
            repository.Connect(string.IsNullOrEmpty(dumpParams.m_repositoryUrl) ? Path.Combine(m_root, "backup") : dumpParams.m_repositoryUrl,
                dumpParams.m_repositoryLogin, Psafactory.psa.DecryptPassword(dumpParams.m_repositoryPassword), dumpParams.m_FTPPassiveMode);
            Repository.Repository = repository;
        }

        public void SelectAll()
        {
            m_operation = "server";
            m_selected.AddRange(m_host.Elements().Where(e => e.Name != "admin"));
        }

        public void SelectServer()
        {
            m_operation = "server";
            m_server = true;
            m_selected.AddRange(m_host.Elements("admin"));
        }

        public void SelectAdminInfo()
        {
            m_operation = "admininfo";
            m_selected.AddRange(m_host.Elements("admin"));
        }

        public void SelectResellers(string[] names) { Select("reseller", "name", names); }
        public void SelectResellersById(string[] ids) { Select("reseller", "id", ids); }
        public void SelectClients(string[] names) { Select("client", "name", names); }
        public void SelectClientsById(string[] ids) { Select("client", "id", ids); }
        public void SelectDomains(string[] names) { Select("domain", "name", names); }
        public void SelectDomainsById(string[] ids) { Select("domain", "id", ids); }
        public void ExcludeResellers(string[] names) { Exclude("reseller", names); }
        public void ExcludeClients(string[] names) { Exclude("client", names); }
        public void ExcludeDomains(string[] names) { Exclude("domain", names); }

        static List<string> NonBlank(string[] values)
        {
            return values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).ToList();
        }

        /// <summary>
        /// The objects of a kind whose key is one of the values, or all of them when no value is given.
        /// </summary>
        void Select(string kind, string key, string[] values)
        {
            m_operation = kind + "s";
            List<XElement> all = m_host.Descendants(kind).ToList();
            List<string> wanted = NonBlank(values);
            if ( wanted.Count == 0 )
                m_selected.AddRange(all);
            foreach ( string value in wanted ) {
                XElement found = all.FirstOrDefault(e => (string)e.Attribute(key) == value);
                if ( found == null )
                    throw new ApplicationException($"There is no {kind} with {key} '{value}' on the host");
                m_selected.Add(found);
            }
        }

        void Exclude(string kind, string[] names)
        {
            List<string> wanted = NonBlank(names);
            m_excluded.AddRange(m_host.Descendants(kind).Where(e => wanted.Count == 0 || wanted.Contains((string)e.Attribute("name"))));
        }

        XElement Copy(XElement element)
        {
            return new XElement(element.Name, element.Attributes(), element.Elements().Where(e => !m_excluded.Contains(e)).Select(Copy));
        }

        /// <summary>
        /// The selected objects with all they own, less the excluded ones.
        /// </summary>
        List<XElement> Objects()
        {
            return m_selected.Distinct()
                .Where(e => !e.AncestorsAndSelf().Any(m_excluded.Contains) && !e.Ancestors().Any(m_selected.Contains))
                .Select(Copy).ToList();
        }

        public override Tuple<string, string, string, string> GetMainDumpInfo()
        {
            return Tuple.Create((string)m_host.Attribute("server") ?? "", m_operation,
                string.Join(",", Objects().Select(e => (string)e.Attribute("id")).Where(id => id != null)), Params.m_backupOwnerGuid);
        }

        /// <summary>
        /// The content archives of the dump: (archive name, host folder it is made of).
        /// </summary>
        List<Tuple<string, string>> Archives()
        {
            List<Tuple<string, string>> archives = new List<Tuple<string, string>>();
            if ( Params.ConfigurationOnly )
                return archives;
            DumpConfigurationMode mode = Params.m_dumpConfigurationMode;
            var kinds = new[] {
                (archive: "hosting", folder: "vhosts", wanted: Params.m_dumpDomainContent && mode is DumpConfigurationMode.ALL or DumpConfigurationMode.ONLY_HOSTING),
                (archive: "mail", folder: "mail", wanted: Params.m_dumpMailContent && mode is DumpConfigurationMode.ALL or DumpConfigurationMode.ONLY_MAIL),
                (archive: "databases", folder: "databases", wanted: Params.m_dumpDBContent && mode is DumpConfigurationMode.ALL or DumpConfigurationMode.ONLY_DATABASE)
            };
            foreach ( XElement domain in Objects().SelectMany(e => e.DescendantsAndSelf("domain")) ) {
                string name = domain.Attribute("name").Value;
                foreach ( var kind in kinds.Where(k => k.wanted && Directory.Exists(Path.Combine(m_root, k.folder, name))) )
                    archives.Add(Tuple.Create($"{name}/{kind.archive}.zip", Path.Combine(m_root, kind.folder, name)));
            }
            if ( m_server && Params.m_dumpSkinContent && mode == DumpConfigurationMode.ALL && Directory.Exists(Path.Combine(m_root, "skins")) )
                archives.Add(Tuple.Create("skins.zip", Path.Combine(m_root, "skins")));
            return archives;
        }

        /// <summary>
        /// The files of a host folder that no exclude pattern matches, by their path relative to it.
        /// </summary>
        List<Tuple<string, FileInfo>> Files(string folder)
        {
            List<Regex> patterns = Params.m_excludePatterns.Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => new Regex("^" + Regex.Escape(p.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$")).ToList();
            return new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories)
                .Select(f => Tuple.Create(Path.GetRelativePath(folder, f.FullName).Replace('\\', '/'), f))
                .Where(f => !patterns.Any(p => p.IsMatch(f.Item1)))
                .OrderBy(f => f.Item1, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// The file index of the dump that an increment follows ("archive|path" to "size|time"); empty
        /// for a full dump and when there is none.
        /// </summary>
        Dictionary<string, string> PreviousIndex()
        {
            Dictionary<string, string> index = new Dictionary<string, string>();
            if ( string.IsNullOrEmpty(Params.m_incrementalCreationDate) )
                return index;
            XElement info = null;
            if ( !string.IsNullOrEmpty(Params.m_lastIndexPath) ) {
                string file = Directory.Exists(Params.m_lastIndexPath) ? Directory.GetFiles(Params.m_lastIndexPath, "*.xml").FirstOrDefault() : null;
                if ( file != null )
                    info = XDocument.Load(file).Root;
            }
            else {
                string name = string.IsNullOrEmpty(Params.m_lastIncrementFile) ? $"{Params.m_backupProfileName}_info_{Params.m_incrementalCreationDate}.xml" : Params.m_lastIncrementFile;
                if ( Repository.Repository.Exists(name) )
                    info = Repository.Repository.LoadInfo(name);
            }
            if ( info == null ) {
                addDebug("No previous index: every file counts as changed");
                return index;
            }
            foreach ( XElement archive in info.Elements("archive") ) {
                foreach ( XElement file in archive.Elements() )
                    index[archive.Attribute("name").Value + "|" + file.Attribute("path").Value] = file.Attribute("size").Value + "|" + file.Attribute("time").Value;
            }
            return index;
        }

        static bool Changed(Dictionary<string, string> previous, string key, FileInfo file)
        {
            string before;
            return !previous.TryGetValue(key, out before) || before != file.Length + "|" + file.LastWriteTimeUtc.Ticks;
        }

        static XElement Element(string name, params object[] attributes)
        {
            XElement element = new XElement(name);
            for ( int i = 0; i < attributes.Length; i += 2 )
                element.SetAttributeValue((string)attributes[i], attributes[i + 1] ?? "");
            return element;
        }

        /// <summary>
        /// The info file's root: the dump's identity, the parameters given and the selected objects.
        /// </summary>
        XElement Describe(string stamp)
        {
            Tuple<string, string, string, string> main = GetMainDumpInfo();
            DumpParams p = Params;
            XElement info = Element("dump", "profile", p.m_backupProfileName, "profile-id", p.m_backupProfileId, "server", main.Item1,
                "operation", main.Item2, "objects", main.Item3, "created", stamp, "base", p.m_incrementalCreationDate,
                "markers", string.Join(",", p.ExtensionMarkers));
            info.Add(Element("params", "description", p.m_description, "owner-guid", p.m_backupOwnerGuid, "owner-type", p.m_backupOwnerType,
                "extension-id", p.m_extensionId, "extension-context-file", p.m_extensionContextFile,
                "configuration-mode", p.m_dumpConfigurationMode, "configuration-only", p.ConfigurationOnly,
                "mail-content", p.m_dumpMailContentMode, "mssql-db-content", p.m_msSqlDumpFormat, "suspend", p.m_suspend,
                "dump-domain-content", p.m_dumpDomainContent, "dump-mail-content", p.m_dumpMailContent,
                "dump-db-content", p.m_dumpDBContent, "dump-skin-content", p.m_dumpSkinContent, "no-gzip", p.m_donnotCompress));
            info.Add(new XElement("objects", Objects()));
            return info;
        }

        /// <summary>
        /// Writes the dump into the local repository: the info file and one zip per domain and kind of
        /// content in the folder of the same name. An increment holds only what changed since the
        /// previous index; its index lists the rest as "same".
        /// </summary>
        public void Dump()
        {
            string staging = CommonEnv.GetTempDirName("torvovio-dump");
            try {
                Directory.CreateDirectory(staging);
                string stamp = DateTime.Now.ToString("yyMMddHHmm");
                string baseStamp = string.IsNullOrEmpty(Params.m_incrementalCreationDate) ? "" : Params.m_incrementalCreationDate + "_";
                string name = $"{Params.m_backupProfileName}_info_{baseStamp}{stamp}";
                XElement info = Describe(stamp);
                Dictionary<string, string> previous = PreviousIndex();
                foreach ( Tuple<string, string> archive in Archives() ) {
                    addDebug($"Dumping '{archive.Item2}' into '{archive.Item1}'");
                    XElement index = Element("archive", "name", archive.Item1);
                    string zipFile = Path.Combine(staging, name, archive.Item1);
                    Directory.CreateDirectory(Path.GetDirectoryName(zipFile));
                    using ( ZipArchive zip = ZipFile.Open(zipFile, ZipArchiveMode.Create) ) {
                        foreach ( Tuple<string, FileInfo> file in Files(archive.Item2) ) {
                            bool changed = Changed(previous, archive.Item1 + "|" + file.Item1, file.Item2);
                            if ( changed )
                                zip.CreateEntryFromFile(file.Item2.FullName, file.Item1, Params.m_donnotCompress ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                            index.Add(Element(changed ? "file" : "same", "path", file.Item1, "size", file.Item2.Length, "time", file.Item2.LastWriteTimeUtc.Ticks));
                        }
                    }
                    info.Add(index);
                }
                info.Save(Path.Combine(staging, name + ".xml"));
                foreach ( string file in Directory.GetFiles(staging, "*", SearchOption.AllDirectories) )
                    Repository.Repository.Put(file, Path.GetRelativePath(staging, file));
                MainDumpFileName = name + ".xml";
            }
            catch ( Exception ex ) {
                Logger.RegisterError(ex);
            }
            finally {
                if ( Directory.Exists(staging) )
                    Directory.Delete(staging, true);
            }
        }

        /// <summary>
        /// (bytes of the selected content, bytes that this dump would write); nothing is written.
        /// </summary>
        public Tuple<ulong, ulong> CalculateBackupSize(bool incremental, bool useFtp)
        {
            Dictionary<string, string> previous = incremental ? PreviousIndex() : new Dictionary<string, string>();
            ulong total = 0;
            ulong written = 0;
            foreach ( Tuple<string, string> archive in Archives() ) {
                foreach ( Tuple<string, FileInfo> file in Files(archive.Item2) ) {
                    total += (ulong)file.Item2.Length;
                    if ( Changed(previous, archive.Item1 + "|" + file.Item1, file.Item2) )
                        written += (ulong)file.Item2.Length;
                }
            }
            return Tuple.Create(total, written);
        }
    }
}

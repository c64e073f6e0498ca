/*
 * Runs backup commands against the host files that Session sets up and checks the dumps left in
 * its repository. Each dump is checked through its backup_info XML file, the objects it lists and
 * the zip archives in the content folder beside it. That folder has the info file's name without
 * the .xml extension. Several tests back up more than once in one session and read DumpNames or
 * DumpNames[0] after each run, so they expect it to list that run's dump.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace torvovio.Tests
{
    public class DumpTests
    {
        /// <summary>
        /// Takes the name attribute of each archive element directly under the info root and sorts
        /// the names, so comparisons don't depend on write order. An archive element without a name
        /// throws.
        /// </summary>
        static string[] Archives(XElement info)
        {
            return info.Elements("archive").Select(a => a.Attribute("name").Value).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void ServerDumpsEverything()
        {
            using ( Session session = new Session() ) {
                Assert.Equal(0, session.Backup("server"));
                string name = Assert.Single(session.DumpNames);
                // Ten digits follow the backup_info_ prefix. The content folder has this name
                // minus .xml.
                Assert.Matches(@"^backup_info_\d{10}\.xml$", name);
                XElement info = session.Info(name);
                // Collects each id attribute at any depth under objects. The ids 1 to 9 are single
                // digits, so the string sort matches the numeric order. A missing or doubled id
                // changes the joined text.
                Assert.Equal("1,2,3,4,5,6,7,8,9", string.Join(",", info.Element("objects").Descendants().Select(e => (string)e.Attribute("id")).Where(id => id != null).OrderBy(id => id)));
                Assert.Contains("domain b.test", Session.Objects(info));
                string content = Path.Combine(session.Repo, Path.GetFileNameWithoutExtension(name));
                Assert.Equal(new[] { "index.html", "logs/access.log" }, Session.Entries(Path.Combine(content, "a.test", "hosting.zip")));
                Assert.Equal(new[] { "info.eml" }, Session.Entries(Path.Combine(content, "a.test", "mail.zip")));
                Assert.Equal(new[] { "shop.sql" }, Session.Entries(Path.Combine(content, "a.test", "databases.zip")));
                // A server dump leaves out skins unless --dump-skin-content is given, as the
                // second run shows.
                Assert.False(File.Exists(Path.Combine(content, "skins.zip")));
                Assert.StartsWith("status: success", session.Result);
                // The dumpresult_SUCCESS file in the content folder must hold exactly the
                // session's result text.
                Assert.Equal(session.Result, File.ReadAllText(Path.Combine(content, "dumpresult_SUCCESS")));

                // The profile name replaces the backup prefix in the info file name, so the name
                // becomes skins_info_<stamp>.xml.
                Assert.Equal(0, session.Backup("server", "--dump-skin-content", "--backup-profile-name=skins"));
                name = Assert.Single(session.DumpNames);
                Assert.Matches(@"^skins_info_\d{10}\.xml$", name);
                Assert.Equal(new[] { "default.css" }, Session.Entries(Path.Combine(session.Repo, Path.GetFileNameWithoutExtension(name), "skins.zip")));
            }
        }

        [Fact]
        public void ObjectsAreSelectedByNameIdOrFile()
        {
            using ( Session session = new Session() ) {
                string file = Path.Combine(session.Root, "domains.txt");
                File.WriteAllText(file, "a.test\nb.test\n");
                // Each case pairs backup arguments with the objects expected in the info file, in
                // order. By id, 7 selects res2 and 2 selects cli1. The ids 9 and 5 give d.test
                // then b.test, in the order they were passed. A selection command without names
                // takes every object of its kind.
                var cases = new[] {
                    (new[] { "resellers-name", "res1" }, "reseller res1|client cli1|domain a.test|domain c.test"),
                    (new[] { "resellers-id", "7" }, "reseller res2|client cli3|domain d.test"),
                    (new[] { "resellers-name" }, "reseller res1|client cli1|domain a.test|domain c.test|reseller res2|client cli3|domain d.test"),
                    (new[] { "clients-name", "cli2" }, "client cli2|domain b.test"),
                    (new[] { "clients-id", "2" }, "client cli1|domain a.test|domain c.test"),
                    (new[] { "domains-id", "9", "5" }, "domain d.test|domain b.test"),
                    (new[] { "domains-name", "-f=" + file }, "domain a.test|domain b.test"),
                    (new[] { "admininfo" }, "admin admin"),
                };
                foreach ( var (args, objects) in cases ) {
                    Assert.Equal(0, session.Backup(args));
                    // DumpNames[0] is read again after each run, so each case checks only the dump
                    // it just made.
                    Assert.Equal(objects, string.Join("|", Session.Objects(session.Info(session.DumpNames[0]))));
                }
            }
        }

        [Fact]
        public void ExclusionsDropObjectsAndFiles()
        {
            using ( Session session = new Session() ) {
                string clients = Path.Combine(session.Root, "clients.txt");
                string patterns = Path.Combine(session.Root, "patterns.txt");
                File.WriteAllText(clients, "cli3\n");
                File.WriteAllText(patterns, "*.log\n");
                // Domains are excluded by a comma list, clients by a file of names, and files by a
                // pattern file. Excluding cli3 also drops its domain d.test, which leaves res2
                // with no client. Excluding c.test and b.test leaves cli2 listed with no domain.
                Assert.Equal(0, session.Backup("server", "--exclude-domain=c.test,b.test", "--exclude-client-file=" + clients, "--exclude-pattern-file=" + patterns));
                XElement info = session.Info(session.DumpNames[0]);
                Assert.Equal("reseller res1|client cli1|domain a.test|reseller res2|client cli2|admin admin", string.Join("|", Session.Objects(info)));
                // Only a.test's archives remain, and the *.log pattern removes logs/access.log
                // from its hosting archive.
                Assert.Equal(new[] { "a.test/databases.zip", "a.test/hosting.zip", "a.test/mail.zip" }, Archives(info));
                Assert.Equal(new[] { "index.html" }, Session.Entries(Path.Combine(session.Repo, Path.GetFileNameWithoutExtension(session.DumpNames[0]), "a.test", "hosting.zip")));

                // Exclusions from the previous run don't carry over. An empty --exclude-reseller=
                // value drops both resellers with their clients and domains. That leaves cli2 with
                // b.test again, plus the admin.
                Assert.Equal(0, session.Backup("server", "--exclude-reseller="));
                Assert.Equal("client cli2|domain b.test|admin admin", string.Join("|", Session.Objects(session.Info(session.DumpNames[0]))));
            }
        }

        [Fact]
        public void ContentOptionsChooseTheArchives()
        {
            using ( Session session = new Session() ) {
                // -c gives no archives at all. --only-mail keeps only the mail archives, which
                // exist just for a.test and b.test. --no-db-content drops every databases.zip.
                var cases = new[] {
                    ("-c", ""),
                    ("--only-mail", "a.test/mail.zip b.test/mail.zip"),
                    ("--no-db-content", "a.test/hosting.zip a.test/mail.zip b.test/hosting.zip b.test/mail.zip c.test/hosting.zip d.test/hosting.zip"),
                };
                foreach ( var (option, archives) in cases ) {
                    Assert.Equal(0, session.Backup("server", option));
                    Assert.Equal(archives, string.Join(" ", Archives(session.Info(session.DumpNames[0]))));
                }

                // With -z the entries must be stored uncompressed, so each entry's compressed
                // length equals its length.
                Assert.Equal(0, session.Backup("domains-name", "a.test", "-z"));
                using ( ZipArchive zip = ZipFile.OpenRead(Path.Combine(session.Repo, Path.GetFileNameWithoutExtension(session.DumpNames[0]), "a.test", "hosting.zip")) )
                    Assert.All(zip.Entries, e => Assert.Equal(e.Length, e.CompressedLength));

                // Conflicting content options make the run fail with exit code 255, and the result
                // names the conflict.
                Assert.Equal(255, session.Backup("server", "--only-hosting", "--only-mail"));
                Assert.Contains("'only-mail' option should not be specified with 'only-hosting' or 'only-database' options", session.Result);
            }
        }

        [Fact]
        public void OptionsAreRecordedInTheInfoFile()
        {
            using ( Session session = new Session() ) {
                // Command-line values are stored in the info file's params element, some of them
                // converted. For example, independent becomes INDEPENDENT, nativelocal becomes
                // NATIVE_LOCAL_SCRIPT_REMOTE and --suspend becomes true.
                Assert.Equal(0, session.Backup("domains-name", "a.test", "-d=nightly", "--owner-uid=guid-1", "--owner-type=client", "--backup-profile-id=12",
                    "--extension-id=ext1", "--mail-content=independent", "--mssql-db-content=nativelocal", "--suspend"));
                XElement info = session.Info(session.DumpNames[0]);
                // The root holds the profile id, the operation kind, an objects count that must
                // read 3 for this run, and the extension id as markers.
                Assert.Equal("12 domains 3 ext1", $"{info.Attribute("profile-id").Value} {info.Attribute("operation").Value} {info.Attribute("objects").Value} {info.Attribute("markers").Value}");
                XElement given = info.Element("params");
                Assert.Equal("nightly guid-1 client ext1 INDEPENDENT NATIVE_LOCAL_SCRIPT_REMOTE true", string.Join(" ",
                    new[] { "description", "owner-guid", "owner-type", "extension-id", "mail-content", "mssql-db-content", "suspend" }.Select(a => given.Attribute(a).Value)));

                string description = Path.Combine(session.Root, "description.txt");
                File.WriteAllText(description, "from a file");
                // When -d and --description-file are both given, the description comes from the
                // file.
                Assert.Equal(0, session.Backup("domains-name", "a.test", "-d=nightly", "--description-file=" + description));
                Assert.Equal("from a file", session.Info(session.DumpNames[0]).Element("params").Attribute("description").Value);
            }
        }

        [Fact]
        public void GetSizePrintsTheContentSize()
        {
            using ( Session session = new Session() ) {
                Assert.Equal(0, session.Backup("server", "--get-size"));
                // The expected size is the total length of all files under the host's vhosts, mail
                // and databases folders. It is printed twice, separated by a comma. No repository
                // folder may be created.
                long size = new[] { "vhosts", "mail", "databases" }.Sum(kind => new DirectoryInfo(Path.Combine(session.Host, kind)).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length));
                Assert.Equal($"{size},{size}", session.Out.Trim());
                Assert.False(Directory.Exists(session.Repo));
            }
        }

        [Fact]
        public void AMissingDomainFails()
        {
            using ( Session session = new Session() ) {
                // A domain that doesn't exist fails the run with 255, and the result names the
                // missing domain.
                Assert.Equal(255, session.Backup("domains-name", "no.such.test"));
                Assert.Contains("no.such.test", session.Result);
                Assert.StartsWith("status: error", session.Result);
            }
        }
    }
}

/*
 * Checks that backups taken with incremental options store only the host files changed since their
 * base dump, and that an increment's info name is the base's name plus an underscore and ten more
 * digits. Each test takes a first dump, changes the host with ChangeContent, runs the next backup
 * and then inspects the dump names, the repository's zip entries or the info XML flattened by
 * Stored. The last test exports an increment with and without --include-increments to compare
 * which info files are packed.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace torvovio.Tests
{
    public class IncrementalTests
    {
        /// <summary>
        /// Changes one content file of the host and adds another: 9 bytes in all.
        /// </summary>
        static void ChangeContent(Session session)
        {
            // Changing an existing file and adding a new one; the tests expect exactly index.html
            // and new.eml and no unchanged sample file.
            File.AppendAllText(Path.Combine(session.Host, "vhosts", "a.test", "index.html"), "<p>new</p>");
            session.Write("mail/b.test/new.eml", "hi there\n");
        }

        /// <summary>
        /// "archive/path" of each file that a packed or loose dump's info file says it stores.
        /// </summary>
        static string Stored(XElement info)
        {
            // Each file element is prefixed with its archive's name attribute and the results are
            // joined in document order, unsorted. An archive named X holding a file with path Y
            // gives "X/Y", so expected strings follow the info file's order.
            return string.Join(" ", info.Elements("archive").SelectMany(a => a.Elements("file").Select(f => a.Attribute("name").Value + "/" + f.Attribute("path").Value)));
        }

        [Fact]
        public void AnIncrementHoldsWhatChanged()
        {
            using ( Session session = new Session() ) {
                // No dump exists yet, so this first --incremental run must produce a full dump
                // named backup_info_ plus ten digits.
                Assert.Equal(0, session.Backup("server", "--incremental"));
                string full = session.DumpNames[0];
                Assert.Matches(@"^backup_info_\d{10}\.xml$", full);
                ChangeContent(session);

                // Runs between the change and the increment; only the end of the trimmed stdout is
                // checked, so any text before the last comma may vary.
                Assert.Equal(0, session.Backup("server", "--incremental", "--get-size"));
                Assert.EndsWith(",35", session.Out.Trim());

                Assert.Equal(0, session.Backup("server", "--incremental"));
                string increment = session.DumpNames[0];
                // With a full dump backup_info_1234567890.xml, a name like
                // backup_info_1234567890_1234567891.xml passes.
                Assert.Matches("^" + Path.GetFileNameWithoutExtension(full) + @"_\d{10}\.xml$", increment);
                string content = Path.Combine(session.Repo, Path.GetFileNameWithoutExtension(increment));
                // The increment's content folder is searched recursively, and every zip's entries
                // are flattened and sorted, so any unchanged file in any archive fails the test.
                Assert.Equal("index.html new.eml", string.Join(" ", Directory.GetFiles(content, "*.zip", SearchOption.AllDirectories).SelectMany(Session.Entries).OrderBy(e => e)));
            }
        }

        [Fact]
        public void AnIncrementFollowsTheExportedFile()
        {
            using ( Session session = new Session() ) {
                string output = Path.Combine(session.Root, "out", "b.zip");
                Assert.Equal(0, session.Backup("server", "--output-file=" + output));
                // Captures the ten digits just before .zip in the exported path, the stamp that
                // the increment's names must repeat.
                string stamp = Regex.Match(session.DumpNames[0], @"_(\d{10})\.zip$").Groups[1].Value;
                ChangeContent(session);

                Assert.Equal(0, session.Backup("server", "--output-file=" + output, "--incremental"));
                // Assert.Single also requires dump-name to hold exactly one line for this run.
                string exported = Assert.Single(session.DumpNames);
                Assert.Matches($@"/out/b_{stamp}_\d{{10}}\.zip$", exported);
                using ( ZipArchive zip = ZipFile.OpenRead(exported) ) {
                    // The info file is the only .xml entry in the exported zip.
                    ZipArchiveEntry info = Assert.Single(zip.Entries, e => e.FullName.EndsWith(".xml"));
                    Assert.Matches($@"^backup_info_{stamp}_\d{{10}}\.xml$", info.FullName);
                    Assert.Equal("a.test/hosting.zip/index.html b.test/mail.zip/new.eml", Stored(XDocument.Load(info.Open()).Root));
                }
            }
        }

        [Fact]
        public void ACreationDateNamesTheBase()
        {
            using ( Session session = new Session() ) {
                Assert.Equal(0, session.Backup("server"));
                string full = Path.GetFileNameWithoutExtension(session.DumpNames[0]);
                ChangeContent(session);

                // Substring(12) drops the 12-character "backup_info_" prefix, so
                // "backup_info_1234567890" passes "1234567890" as the creation date.
                Assert.Equal(0, session.Backup("server", "--incremental-creation-date=" + full.Substring(12)));
                Assert.Matches("^" + full + @"_\d{10}\.xml$", session.DumpNames[0]);
                Assert.Equal("a.test/hosting.zip/index.html b.test/mail.zip/new.eml", Stored(session.Info(session.DumpNames[0])));
            }
        }

        [Fact]
        public void IncludeIncrementsExportsTheWholeChain()
        {
            using ( Session session = new Session() ) {
                Assert.Equal(0, session.Backup("server"));
                string full = session.DumpNames[0];
                ChangeContent(session);
                Assert.Equal(0, session.Backup("server", "--incremental"));
                string increment = session.DumpNames[0];
                string output = Path.Combine(session.Root, "out", "one.zip");

                Assert.Equal(0, session.Backup("export-dump-as-file", "--dump-file-name", increment, "--output-file=" + output, "--include-increments"));
                // Entries sorts ordinally, and '.' sorts before '_', so backup_info_X.xml precedes
                // backup_info_X_Y.xml and the array matches base then increment.
                Assert.Equal(new[] { full, increment }, Session.Entries(output).Where(e => e.EndsWith(".xml")));

                Assert.Equal(0, session.Backup("server", "--incremental"));
                increment = session.DumpNames[0];
                // Reusing the same output path without --include-increments, the rewritten zip
                // must hold only the newest increment's info file.
                Assert.Equal(0, session.Backup("export-dump-as-file", "--dump-file-name", increment, "--output-file=" + output));
                Assert.Equal(new[] { increment }, Session.Entries(output).Where(e => e.EndsWith(".xml")));
            }
        }
    }
}

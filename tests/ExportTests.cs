/*
 * Checks how dumps leave the local repository: exporting a stored dump to one zip, backing up
 * straight to an output file, splitting that file into parts, and uploading to an FTP server. The
 * static helpers AssertHoldsDump and InfoOf are shared with the FTP tests. Those tests get one
 * FtpServer per class through the fixture and look for the uploaded files in its folder. After an
 * export without a keep option, the repository must be empty and DumpNames must list the exported
 * file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace torvovio.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// Checks that a packed dump holds the info file of the named dump and its content.
        /// </summary>
        internal static void AssertHoldsDump(string zip, string dumpName)
        {
            // A packed dump passes only if it includes a.test. The info file must sit at the root,
            // and a.test's hosting archive must sit inside the folder named after the info file.
            string[] entries = Session.Entries(zip);
            Assert.Contains(dumpName, entries);
            Assert.Contains(Path.GetFileNameWithoutExtension(dumpName) + "/a.test/hosting.zip", entries);
        }

        [Fact]
        public void ExportDumpAsFileWritesOneFile()
        {
            using ( Session session = new Session() ) {
                Assert.Equal(0, session.Backup("domains-name", "a.test"));
                string dump = session.DumpNames[0];
                string output = Path.Combine(session.Root, "out", "one.zip");
                // After the export the repository is empty, and DumpNames lists only the output
                // path.
                Assert.Equal(0, session.Backup("export-dump-as-file", "--dump-file-name", dump, "--output-file=" + output));
                AssertHoldsDump(output, dump);
                Assert.Empty(Directory.GetFileSystemEntries(session.Repo));
                Assert.Equal(new[] { output }, session.DumpNames);

                string[] dumpName = { "--dump-file-name", dump };
                string[] repository = { "--repository-url=" + session.Repo };
                string[] outputFile = { "--output-file=" + output };
                // Each case leaves out one of the three required options and passes the other two.
                // The error must then name exactly the missing option, and the run must exit with
                // 255.
                var cases = new[] { ("--dump-file-name", repository.Concat(outputFile)), ("--repository-url", dumpName.Concat(outputFile)), ("--output-file", dumpName.Concat(repository)) };
                foreach ( var (missing, given) in cases ) {
                    Assert.Equal(255, session.Run(new[] { "export-dump-as-file", "--session-path=" + session.SessionPath }.Concat(given).ToArray()));
                    Assert.Contains($"option '{missing}' is required!", session.Result);
                }
            }
        }

        /// <summary>
        /// The info file of the full dump that an exported file "..._&lt;stamp&gt;.zip" holds.
        /// </summary>
        internal static string InfoOf(string exported)
        {
            // For example, ".../out/b_1234567890.zip" gives "backup_info_1234567890.xml". The
            // stamp must be exactly the ten digits just before ".zip".
            return "backup_info_" + Regex.Match(exported, @"_(\d{10})\.zip$").Groups[1].Value + ".xml";
        }

        [Fact]
        public void BackupToAnOutputFile()
        {
            using ( Session session = new Session() ) {
                string output = Path.Combine(session.Root, "out", "b.zip");
                Assert.Equal(0, session.Backup("domains-name", "a.test", "--output-file=" + output));
                string exported = Assert.Single(session.DumpNames);
                // The output name gets an underscore and a ten-digit stamp before .zip. The
                // repository is emptied unless --keep-local-backup is given, as in the second run.
                Assert.Matches(@"/out/b_\d{10}\.zip$", exported);
                AssertHoldsDump(exported, InfoOf(exported));
                Assert.Empty(Directory.GetFileSystemEntries(session.Repo));

                Assert.Equal(0, session.Backup("domains-name", "a.test", "--output-file=" + output, "--keep-local-backup"));
                Assert.True(File.Exists(Path.Combine(session.Repo, InfoOf(session.DumpNames[0]))));
            }
        }

        [Fact]
        public void SplitCutsTheExportIntoParts()
        {
            using ( Session session = new Session() ) {
                // 30000 random bytes from a fixed seed hardly compress. So a 10K split needs at
                // least three parts, since 30000 / 10240 is about 2.9.
                byte[] noise = new byte[30000];
                new Random(1).NextBytes(noise);
                File.WriteAllBytes(session.Write("vhosts/a.test/big.bin", ""), noise);
                string output = Path.Combine(session.Root, "out", "b.zip");

                Assert.Equal(0, session.Backup("domains-name", "a.test", "--output-file=" + output, "-s=5K"));
                Assert.Matches(@"b_\d{10}\.zip$", Assert.Single(session.DumpNames));

                Assert.Equal(0, session.Backup("domains-name", "a.test", "--output-file=" + output, "--split=10K"));
                string[] parts = session.DumpNames;
                Assert.True(parts.Length > 2);
                // Each part name must end in its 1-based three-digit number, in listed order. The
                // first ends in 001, the second in 002, and so on.
                Assert.Equal(parts.Select((p, i) => Regex.Replace(p, @"\d{3}$", "") + (i + 1).ToString("000")), parts);
                // No part may exceed 10240 bytes, which is 10K.
                Assert.All(parts, p => Assert.True(new FileInfo(p).Length <= 10240));
                string joined = Path.Combine(session.Root, "joined.zip");
                // The parts joined in order must form a readable zip. Cutting the three-digit
                // suffix from the first part's name leaves the ..._<stamp>.zip name that InfoOf
                // expects.
                File.WriteAllBytes(joined, parts.SelectMany(File.ReadAllBytes).ToArray());
                AssertHoldsDump(joined, InfoOf(parts[0].Substring(0, parts[0].Length - 3)));
            }
        }
    }

    /// <summary>
    /// All tests of this class share one FtpServer. Where a test needs its files kept apart, it
    /// writes under a folder name built from a new GUID.
    /// </summary>
    public class FtpExportTests : IClassFixture<FtpServer>
    {
        readonly FtpServer m_ftp;

        public FtpExportTests(FtpServer ftp)
        {
            m_ftp = ftp;
        }

        [Fact]
        public void ExportDumpAsFileToFtp()
        {
            using ( Session session = new Session() ) {
                Assert.Equal(0, session.Backup("domains-name", "a.test"));
                string dump = session.DumpNames[0];
                // The credentials are given inside the URL, and the file lands at the same path
                // under the server's folder.
                Assert.Equal(0, session.Backup("export-dump-as-file", "--dump-file-name", dump, $"--output-file=ftp://user:secret@{m_ftp.Address}/exports/one.zip"));
                ExportTests.AssertHoldsDump(Path.Combine(m_ftp.Dir, "exports", "one.zip"), dump);
                Assert.Empty(Directory.GetFileSystemEntries(session.Repo));
            }
        }

        [Fact]
        public void BackupToAnFtpOutputFile()
        {
            using ( Session session = new Session() ) {
                string folder = "dir" + Guid.NewGuid().ToString("N");
                // Here the login and password come from separate options, and the upload uses
                // passive mode.
                Assert.Equal(0, session.Backup("domains-name", "a.test", $"--output-file=ftp://{m_ftp.Address}/{folder}/b.zip", "--ftp-login=user", "--ftp-password=secret", "--ftp-passive-mode"));
                string exported = Assert.Single(session.DumpNames);
                Assert.Matches($@"^ftp://{m_ftp.Address}/{folder}/b_\d{{10}}\.zip$", exported);
                ExportTests.AssertHoldsDump(Path.Combine(m_ftp.Dir, folder, Path.GetFileName(exported)), ExportTests.InfoOf(exported));
                Assert.Empty(Directory.GetFileSystemEntries(session.Repo));

                // The password can instead come from the FTP_PASSWORD environment variable. A
                // second folder keeps this upload apart from the first one.
                session.Env["FTP_PASSWORD"] = "secret";
                Assert.Equal(0, session.Backup("domains-name", "a.test", $"--output-file=ftp://{m_ftp.Address}/{folder}2/b.zip", "--ftp-login=user"));
                Assert.StartsWith("status: success", session.Result);
                Assert.True(File.Exists(Path.Combine(m_ftp.Dir, folder + "2", Path.GetFileName(session.DumpNames[0]))));
            }
        }

        [Fact]
        public void AFailedExportIsAWarning()
        {
            using ( Session session = new Session() ) {
                string output = $"--output-file=ftp://user:wrong@{m_ftp.Address}/failed/b.zip";
                // With wrong credentials the export fails, but the run still exits with 0 and
                // reports warnings. The local dump is removed unless
                // --keep-local-backup-if-export-failed is given, as in the second run.
                Assert.Equal(0, session.Backup("domains-name", "a.test", output));
                Assert.StartsWith("status: warnings", session.Result);
                Assert.Contains("warning: Cannot export dump", session.Result);
                Assert.Empty(Directory.GetFileSystemEntries(session.Repo));

                Assert.Equal(0, session.Backup("domains-name", "a.test", output, "--keep-local-backup-if-export-failed"));
                Assert.Single(Directory.GetFiles(session.Repo, "backup_info_*.xml"));
            }
        }

        [Fact]
        public void BackupToAnFtpBackupNode()
        {
            using ( Session session = new Session() ) {
                string repository = "repo" + Guid.NewGuid().ToString("N");
                // With --backup-node, the FTP folder serves as the repository. The info file and
                // its content folder appear there, and DumpNames holds just the info file name.
                Assert.Equal(0, session.Run("domains-name", "a.test", "--session-path=" + session.SessionPath, $"--backup-node=ftp://user:secret@{m_ftp.Address}/{repository}"));
                string dump = Assert.Single(session.DumpNames);
                Assert.True(File.Exists(Path.Combine(m_ftp.Dir, repository, dump)));
                Assert.True(File.Exists(Path.Combine(m_ftp.Dir, repository, Path.GetFileNameWithoutExtension(dump), "a.test", "hosting.zip")));
                Assert.StartsWith("status: success", session.Result);
            }
        }
    }
}

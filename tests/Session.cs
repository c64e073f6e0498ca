// Test helper: a temporary folder with a session folder, a copy of the sample host (stubs/host) and a
// repository, and runs of the built torvovio.dll with dotnet in it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace torvovio.Tests
{
    public sealed class Session : IDisposable
    {
        /// <summary>
        /// The Guid in "N" format gives each instance its own folder, so sessions never share a
        /// host copy or repository.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "torvovio-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Applied after Run's defaults, so an entry here overrides ZALNOTOR_ROOT or puts back a
        /// removed password variable.
        /// </summary>
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
        /// <summary>
        /// Out and Err are overwritten by each Run and hold only the last run's output.
        /// </summary>
        public string Out;
        public string Err;

        public string SessionPath => Path.Combine(Root, "session");
        public string Host => Path.Combine(Root, "host");
        public string Repo => Path.Combine(Root, "repo");
        /// <summary>
        /// Read from disk on each access; File.ReadAllText throws if the file does not exist yet.
        /// </summary>
        public string Result => File.ReadAllText(Path.Combine(SessionPath, "migration.result"));
        /// <summary>
        /// Reread on every access, one name per line, so it reflects the latest run.
        /// </summary>
        public string[] DumpNames => File.ReadAllLines(Path.Combine(SessionPath, "dump-name"));

        public Session()
        {
            string source = AppContext.BaseDirectory;
            // Walks up from the test binary folder; if no ancestor holds stubs/host,
            // GetDirectoryName returns null at the root and Path.Combine throws.
            while ( !Directory.Exists(Path.Combine(source, "stubs", "host")) )
                source = Path.GetDirectoryName(source);
            // Only files are copied, as text through Write, keeping their paths relative to
            // stubs/host; empty folders are not recreated.
            foreach ( string file in Directory.GetFiles(Path.Combine(source, "stubs", "host"), "*", SearchOption.AllDirectories) )
                Write(Path.GetRelativePath(Path.Combine(source, "stubs", "host"), file), File.ReadAllText(file));
        }

        /// <summary>
        /// Writes a file of the host copy (path relative to it).
        /// </summary>
        public string Write(string path, string text)
        {
            string full = Path.Combine(Host, path);
            // Creates missing parent folders; an existing folder is left as is, and WriteAllText
            // replaces any existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            return full;
        }

        public int Run(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            // ArgumentList passes each argument as is, so paths with spaces need no quoting.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "torvovio.dll"));
            foreach ( string arg in args )
                info.ArgumentList.Add(arg);
            info.Environment["ZALNOTOR_ROOT"] = Host;
            // Removing these keeps values from the test runner's environment out of the child
            // unless Env adds them back.
            info.Environment.Remove("FTP_PASSWORD");
            info.Environment.Remove("REPOSITORY_PASSWORD");
            foreach ( var pair in Env )
                info.Environment[pair.Key] = pair.Value;
            using ( Process process = Process.Start(info) ) {
                // Stderr is drained asynchronously while stdout is read, so a child filling the
                // stderr pipe cannot block the read of stdout.
                var err = process.StandardError.ReadToEndAsync();
                Out = process.StandardOutput.ReadToEnd();
                Err = err.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Runs a command with this session and the local repository.
        /// </summary>
        public int Backup(params string[] args)
        {
            // The session and repository options come after the caller's arguments.
            return Run(args.Concat(new[] { "--session-path=" + SessionPath, "--repository-url=" + Repo }).ToArray());
        }

        public XElement Info(string name)
        {
            return XDocument.Load(Path.Combine(Repo, name)).Root;
        }

        /// <summary>
        /// The names of the objects of a dump's info file, e.g. "reseller res1".
        /// </summary>
        public static string[] Objects(XElement info)
        {
            // Every descendant of objects is listed, not only direct children; an element with
            // neither name nor login yields its name followed by a trailing space.
            return info.Element("objects").Descendants().Select(e => e.Name.LocalName + " " + (string)(e.Attribute("name") ?? e.Attribute("login"))).ToArray();
        }

        public static string[] Entries(string zip)
        {
            using ( ZipArchive archive = ZipFile.OpenRead(zip) )
                return archive.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        public void Dispose()
        {
            // Any failure, such as a still-open file, is swallowed and leaves the folder behind.
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}

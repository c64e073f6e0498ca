/*
 * Runs a command-line backup: it turns the argument list into a DumpParams object, chooses the
 * objects to back up, runs the dump through PsaDumpEnv, then checks the dump and either exports it
 * to a file or FTP destination or leaves it in the repository. Main takes off the command, session
 * path and verbosity, starts the repository session and hands the remaining tokens to _Main. Every
 * option reader deletes the tokens it matches from one shared list, so whatever is left after all
 * reads must be positional names, or it is rejected as an unknown option. MakeDump, exportDumpFile
 * and initIncrementalBackupSupport work on Repository objects, some opened through
 * connectToRepository. Main's handlers write an error result to the session path, and every exit
 * ends the repository session in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

using PsaFactory;

using psarepository;
using psabackupcommon;

using psadumpagent;
using psa9dumpagent;

using psabackupcommon.Logger;

namespace torvovio
{
    /// <summary>
    /// Static-only command-line driver: the option helpers edit the shared argument list, and the
    /// dump helpers work on the PsaDumpEnv and Repository objects created in _Main.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Help text carried as the message of the AppExitException thrown by usage; Main prints it
        /// to standard output. Options such as only-database, get-size and description-file are
        /// parsed in _Main but are not listed here.
        /// </summary>
        const string helpString = @"Usage: torvovio <command> [<options>] <arguments>

Commands:

  server         Backs up whole Zalnotor.

  resellers-name Backs up selected resellers. Resellers are read from command line,
                 space-separated. If no resellers provided, backs up all resellers
                 on the host.

  resellers-id   Backs up selected resellers. Reseller's identificators are read from command line,
                 space-separated. If no resellers provided, backs up all resellers
                 on the host.

  clients-name   Backs up selected clients. Clients are read from command line,
                 space-separated. If no clients provided, backs up all clients
                 on the host.

  clients-id     Backs up selected clients. Client's identificators are read from command line,
                 space-separated. If no clients provided, backs up all clients
                 on the host.

  domains-name   Backs up selected domains. Domains are read from command line,
                 space-separated. If no domains provided, backs up all domains
                 on the host.

  domains-id     Backs up selected domains. Domain's identificators are read from command line,
                 space-separated. If no domains provided, backs up all domains
                 on the host.

                 Use Exclude options to exclude some resellers/clients/domains.

  export-dump-as-file
		 Export dump from Local repository to single file
                 Option --dump-file-name provide dump file name to export

  help           Shows this help page

General options:

  -f|--from-file=<file>
                 Read list of domains/clients/resellers from file, not from command line.
                 File should contain list of domains/clients one per line.
  -v|--verbose
                 Show more information about backup process. Multiple -v
                 options increase verbosity.

  -s|--split[=<size>]
                 Split the generated backups to the parts. Parts are numbered
                 by appending NNN suffixes.

                 Size may be specified in kilobytes (<nn>K), megabytes (<nn>M)
                 and gigabytes (<nn>G). By default in bytes.

                 '-s' option without argument selects default split size:
                 2 gigabytes.

  -z|--no-gzip   Do not compress content files

  -c|--configuration
                 Backup only configuration of objects, not the content.

  --only-mail
                 Backup only mail configuration and content of selected objects.
  --only-hosting
  		 Backup only hosting configuration and content of selected objects.
  --mail-content=<native|independent>
                  Dump mail to native (can be restore to mail server of backup)
                  or independent( can be restored to any server) format
  --mssql-db-content=<native|script|nativelocal|nativeifpossible>
                   Dump MS sql database to native (usual MS SQL format, not work with remote databases),
                   script ( dump databases to script),
                   nativelocal( use native for local, and script for remote db ),
                   nativeifpossible (use native for local databases or for remote databases if network shares are defined, otherwise dump databases to script)
  --no-db-content
                 Do not backup database content (backup database configuration information only).
  --no-mail-content
                 Do not backup mail content (backup mail user configuration information only).
  --no-domain-content
                 Do not backup domain`s content (backup domain configuration information only).
  --dump-skin-content
                 Include skin`s content to backup (work`s with server command only)
  --suspend
  		 Suspend domains during backup operation.

  --dump-file-name <dump-file-name>
                 Dump file name to export (with path or relative to dump repository)

  --incremental
                 Make incremental backup. If there is no full backup, it will be created instead of incremental

  --include-increments
                 Used with export-dump-as-file command to perform whole dump export including all incremental dumps.

  --keep-local-backup
                 Keep a created backup in the server storage.

  --keep-local-backup-if-export-failed
                 Keep a created backup in the server storage if export fails.

FTP options:

 --ftp-login=<ftp_login>
                 Specify the FTP login
 --ftp-password=<ftp_password>
		Specify the FTP password (used with '--ftp-login')
 --ftp-passive-mode
 		Use FTP passive mode

Local options:

  --backup-profile-id=<backup-profile-id>
                 Backup profile identificator

  --backup-profile-name=<backup-profile-name>
                 Backup profile name ( default profile name is 'backup' )

  --session-path=<session_path>
  		 Session path to store logs and status.

  --owner-uid=<guid_of_user_who_start_backup>
  		 Backup owner unique identificator.

  --owner-type=<type_of_user_who_start_backup>
  		 Backup owner type.

  -d|--description=<description>
                 The dump description text

  --extension-id=<extension db id>
                 DB ID of extension which will control data to backup

  --extension-context-file=<file name>
                 File name with context of extension which will control data to backup


Exclude options:

  --exclude-reseller=<obj1>,<obj2>,...
                 Excludes resellers from backup list.
                 If no resellers provided, resellers are not backuped

  --exclude-reseller-file=<file>
                 Excludes resellers listed in file from backup list.
                 File should contain list of resellers one per line.

  --exclude-client=<obj1>,<obj2>,...
                 Excludes clients from backup list.
                 If no clients provided, clients are not backuped

  --exclude-client-file=<file>
                 Excludes clients listed in file from backup list.
                 File should contain list of clients one per line.

  --exclude-domain=<obj1>,<obj2>,...
                 Excludes domains from backup list.
                 If no domains provided, domains are not backuped

  --exclude-domain-file=<file>
                 Excludes domains listed in file from backup list.
                 File should contain list of domains one per line.
  --exclude-pattern-file=<file>
                 Excludes files listed in file from backup list.
                 File should contain list of patterns one per line.

Repository option option:
  --repository-url=<path_to_repository>
                 The full path where repository is placed.
  --repository-login=<login>
                 The login to access to repository
  --repository-pwd=<pwd>
                 The login password to access to repository
                 REPOSITORY_PASSWORD environment variable can be used for setting repository password.

Output file option:
  --output-file=<output_file>
  		/fullpath/filename - regular file,

  ftp://[<login>[:<password>]@]<server>/<filepath> - storing the backup to ftp server.
  FTP_PASSWORD environment variable can be used for setting password.
  FTP option '--ftp-login' can be used for setting login.
  FTP option '--ftp-password' (with '--ftp-login') can be used for setting password.

                 Used to import dump from repository into the single file.

Backup node option:
  --backup-node=ftp://[<login>[:<password>]@]<server>/<pathtorepo>

  FTP_PASSWORD environment variable can be used for setting password.

";

        /// <summary>
        /// Used as the split size whenever a parsed split value is positive but under 10000 bytes,
        /// so small requests are replaced rather than honoured. It is the default split size of the
        /// help page, 2 gigabytes, which a plain "-s" gets as "2G" from the command-line parsing.
        /// </summary>
        const long DEF_SPLIT_SIZE = 2L * 1024 * 1024 * 1024;

        /// <summary>
        /// Never returns normally: it throws AppExitException with the help text, so Main's first
        /// catch prints the text and returns exitCode, and Main's finally still ends the repository
        /// session.
        /// </summary>
        static void usage(int exitCode)
        {
            throw new AppExitException(helpString, exitCode);
        }

        [STAThread]
        static int Main(string[] args)
        {
            // Declared outside the try so both catch blocks can pass it to writeExecuteResult; it
            // is still null when the failure comes before the session path is read, as with the
            // help commands.
            string sessionPath = null;
            try {
                // An empty command line, or one of these help tokens as the first argument, shows
                // help with exit code 0. Only the first token is checked, so 'server --help' is
                // instead rejected later in _Main as an unrecognized option.
                if ( args.Length == 0 || args[0] == "help" || args[0] == "-h" || args[0] == "--help" || args[0] == "?" ) {
                    usage(0);
                }

                // Copied into a list because the option readers delete matched tokens in place,
                // and _Main relies on that removal.
                List<string> arguments = new List<string>();
                arguments.AddRange(args);

                // The first token is always the command; removing it leaves only options and
                // names, e.g. 'domains-name one two -v' leaves 'one two -v'.
                string command = arguments[0];
                arguments.RemoveAt(0);

                // Accepts both '--session-path=dir' and '--session-path dir'; the space form is
                // tried only when the '=' form found nothing or an empty value. Both are consumed
                // here, before _Main checks for leftover options.
                sessionPath = getOptionValue(arguments, null, "session-path", "=");
                if (string.IsNullOrEmpty(sessionPath)) {
                     sessionPath = getOptionValue(arguments, null, "session-path", null);
                }

                // Verbosity is counted and its tokens removed before the session starts, because
                // InitSession takes the level; _Main copies the same value into DumpParams.
                int logLevel = getVerboseLevel(arguments);
                Repository.InitSession(sessionPath, logLevel);
                return _Main(command, sessionPath, logLevel, arguments);
            } catch (AppExitException ex) {
                // Handles both help output and planned exits such as an unknown command: the
                // message goes to standard output and the exception's own exitCode becomes the
                // process result, 0 for help and -1 for an unknown command.
                Console.WriteLine(ex.Message);
                Logger.RegisterError(ex);
                DumpEnv.writeExecuteResult(sessionPath, true);
                return ex.exitCode;
            } catch (Exception ex) {
                // Load failures get a 'resolution' entry in Exception.Data with a hint about
                // mismatched modules, added before logging so the hint travels with the exception
                // to Logger.RegisterError.
                if (ex is FileLoadException) {
                    FileLoadException fileLoadEx = ex as FileLoadException;
                    ex.Data.Add( "resolution", "Check that module \"" + fileLoadEx.FileName + "\" and other modules in \"Zalnotor\\admin\\bin\\\" it depends on (e.g. psarepository.dll) are from the current Zalnotor version, otherwise replace them to originals." );
                } else if (ex is TypeLoadException || ex is MemberAccessException) {
                    ex.Data.Add("resolution", "Check that modules in \"Zalnotor\\admin\\bin\\\" torvovio.exe depends on (e.g. psadumpschema.dll, psa9dumpagent.dll) are from " +
                        "the current Zalnotor version, otherwise replace them to originals.");
                }
                // The full exception text, stack trace included, goes to standard output between
                // fixed marker lines, while the migration.result content below goes to standard
                // error.
                Console.WriteLine("**********        Exception handled start        **********");
                Console.Write(ex.ToString());
                Console.WriteLine();
                Console.WriteLine("**********        Exception handled end          **********");
                Logger.RegisterError(ex);
                DumpEnv.writeExecuteResult(sessionPath, true);
                // After the error result is written, the session's migration.result is echoed line
                // by line to standard error; any failure while reading it, such as a missing file,
                // is swallowed so it cannot replace the original error.
                if (!string.IsNullOrEmpty(sessionPath)) {
                    try {
                        using (StreamReader reader = File.OpenText(Path.Combine(sessionPath, "migration.result"))) {
                            string line;
                            while ((line = reader.ReadLine()) != null) {
                                Console.Error.WriteLine(line);
                            }
                        }
                    } catch { }
                }
                // Every exception other than AppExitException maps to exit code -1.
                return -1;
            } finally {
                // Runs on every exit, including help and failures that happen before InitSession
                // was reached.
                Repository.UnInitSession();
            }
        }

        /// <summary>
        /// Parses all options and runs the backup. Each getOption or getOptionValue call removes
        /// its tokens from arguments, so every option must be read before the leftover check below;
        /// an option read after that point would already have been rejected as unrecognized.
        /// Returns 0 on success; errors reach Main as exceptions.
        /// </summary>
        static private int _Main(string command, string sessionPath, int logLevel, List<string> arguments)
        {
            // The profile log lives in the session directory, and the whole run is timed as one
            // action labelled with the command plus the remaining arguments, with credentials
            // masked by hideSecrets.
            Singleton<ProfLogger>.Instance.Init(Path.Combine(sessionPath, "profile.log"), "torvovio");
            using ( new ProfLogger.Action(ProfLogger.ActionType.OTHER, command, $"{command} {hideSecrets(arguments)}") ) {
                DumpParams dumpParams = new DumpParams();

                dumpParams.m_sessionPath = sessionPath;
                dumpParams.m_verboseLevel = logLevel;

                // Read before the command switch so the name and id commands can take their list
                // from a file instead of from positional arguments; the server command rejects it.
                string FromFile = getOptionValue(arguments, "f", "from-file", "=");

                // Plain flags: each is true only when the exact token is present, and that token
                // is removed.
                bool OnlyMail = getOption(arguments, null, "only-mail");
                bool OnlyHosting = getOption(arguments, null, "only-hosting");
                bool OnlyDatabase = getOption(arguments, null, "only-database");
                bool OnlyReadSize = getOption(arguments, null, "get-size");
                bool UseFTP = getOption(arguments, null, "ftp");
                bool UseIncremental = getOption(arguments, null, "incremental");

                // Profile, creation date and owner values overwrite DumpParams only when
                // non-empty, so '--backup-profile-id=' leaves the DumpParams default in place.
                string optionArgument = getOptionValue(arguments, null, "backup-profile-id", "=");
                if ( !string.IsNullOrEmpty(optionArgument) )
                    dumpParams.m_backupProfileId = optionArgument;

                optionArgument = getOptionValue(arguments, null, "backup-profile-name", "=");
                if ( !string.IsNullOrEmpty(optionArgument) )
                    dumpParams.m_backupProfileName = optionArgument;

                optionArgument = getOptionValue(arguments, null, "incremental-creation-date", "=");
                if ( !string.IsNullOrEmpty(optionArgument) )
                    dumpParams.m_incrementalCreationDate = optionArgument;

                optionArgument = getOptionValue(arguments, null, "owner-uid", "=");
                if ( !string.IsNullOrEmpty(optionArgument) )
                    dumpParams.m_backupOwnerGuid = optionArgument;

                // owner-type depends on owner-uid, which is why owner-uid is read first; a type
                // without a uid is rejected.
                optionArgument = getOptionValue(arguments, null, "owner-type", "=");
                if ( !string.IsNullOrEmpty(optionArgument) ) {
                    dumpParams.m_backupOwnerType = optionArgument;
                    if ( string.IsNullOrEmpty(dumpParams.m_backupOwnerGuid) )
                        throw new ApplicationException($"'owner-type' option should be used with '--owner-uid' option!");
                }

                var Description = getOptionValue(arguments, "d", "description", "=");
                var DescriptionFile = getOptionValue(arguments, null, "description-file", "=");
                if ( !string.IsNullOrEmpty(DescriptionFile) ) { // overriding Description
                    // The file's whole UTF-8 content replaces any -d text; if reading fails, the
                    // error message is printed and the command-line description is kept.
                    try {
                        using ( var sr = new StreamReader(DescriptionFile, Encoding.UTF8) ) {
                            Description = sr.ReadToEnd();
                        }
                    }
                    catch ( Exception e ) {
                        Console.Write(e.Message);
                    }
                }

                dumpParams.m_description = Description;
                // Extension id and context file are stored as given, null when the option is
                // absent.
                dumpParams.m_extensionId = getOptionValue(arguments, null, "extension-id", "=");
                dumpParams.m_extensionContextFile = getOptionValue(arguments, null, "extension-context-file", "=");

                // Content flags are negated: content is dumped unless the matching --no-... flag
                // is present, while skin content is dumped only with --dump-skin-content.
                dumpParams.m_dumpDBContent = !getOption(arguments, null, "no-db-content");
                dumpParams.m_dumpMailContent = !getOption(arguments, null, "no-mail-content");
                dumpParams.m_dumpSkinContent = getOption(arguments, null, "dump-skin-content");
                dumpParams.m_dumpDomainContent = !getOption(arguments, null, "no-domain-content");

                // backup-node and the repository-* options are alternatives: when backup-node is
                // given, repository-url, repository-login and repository-pwd are not read, so
                // passing them as well leaves tokens that the leftover check rejects.
                string BackupNode = getOptionValue(arguments, null, "backup-node", "=");
                if ( string.IsNullOrEmpty(BackupNode) ) {
                    dumpParams.m_repositoryUrl = getOptionValue(arguments, null, "repository-url", "=");
                    dumpParams.m_repositoryLogin = getOptionValue(arguments, null, "repository-login", "=");
                    dumpParams.m_repositoryPassword = getOptionValue(arguments, null, "repository-pwd", "=");
                }
                else {
                    dumpParams.m_repositoryUrl = BackupNode;
                    // Login and password come from the backup-node URL itself; a set FTP_PASSWORD
                    // environment variable replaces the URL password, even when it is empty.
                    dumpParams.m_repositoryLogin = Repository.GetLoginFromUrl(BackupNode);
                    dumpParams.m_repositoryPassword = Repository.GetPasswordFromUrl(BackupNode);
                    if ( Environment.GetEnvironmentVariable("FTP_PASSWORD") != null )
                        dumpParams.m_repositoryPassword = Environment.GetEnvironmentVariable("FTP_PASSWORD");
                    // With backup-node the passive-mode flag is consumed here and applied to the
                    // repository connection.
                    dumpParams.m_FTPPassiveMode = getOption(arguments, null, "ftp-passive-mode");
                }

                // An empty delimiter selects the space-separated form, so the name is the token
                // after '--dump-file-name'; a trailing '--dump-file-name' with nothing after it
                // yields an empty string.
                string dumpFileName = getOptionValue(arguments, null, "dump-file-name", string.Empty);

                // Kept as strings until after the command switch, where values other than the
                // listed modes are rejected.
                string MailContentMode = getOptionValue(arguments, null, "mail-content", "=");
                string MsSqlContentMode = getOptionValue(arguments, null, "mssql-db-content", "=");

                // ConfigurationOnly is set by -c or --configuration.
                dumpParams.ConfigurationOnly = getOption(arguments, "c", "configuration");

                dumpParams.m_suspend = getOption(arguments, null, "suspend");

                // Exclusion options are read here but applied only after the export-dump-as-file
                // branch has returned, so that command ignores them.
                string ExcludeReseller = getOptionValue(arguments, null, "exclude-reseller", "=");
                string ExcludeResellerFile = getOptionValue(arguments, null, "exclude-reseller-file", "=");
                string ExcludeClient = getOptionValue(arguments, null, "exclude-client", "=");
                string ExcludeClientFile = getOptionValue(arguments, null, "exclude-client-file", "=");
                string ExcludeDomain = getOptionValue(arguments, null, "exclude-domain", "=");
                string ExcludeDomainFile = getOptionValue(arguments, null, "exclude-domain-file", "=");
                string ExcludePatternFile = getOptionValue(arguments, null, "exclude-pattern-file", "=");

                string FTPUser = getOptionValue(arguments, null, "ftp-login", "=");
                string FTPPassword = getOptionValue(arguments, null, "ftp-password", "=");
                bool FTPPassiveMode = getOption(arguments, null, "ftp-passive-mode");
                string Output = getOptionValue(arguments, null, "output-file", "=");

                // Split is parsed in two steps: '-s=500M' or '--split=500M' is read first as a
                // value. A bare '-s' or '--split' has no '=', so getOptionValue leaves it and
                // getOption then consumes it and selects '2G'. In '-s 500M' the '500M' stays
                // behind as a positional name.
                string SplitSize = getOptionValue(arguments, "s", "split", "=");
                if ( SplitSize == null && getOption(arguments, "s", "split") )
                    SplitSize = "2G";

                dumpParams.m_donnotCompress = getOption(arguments, "z", "no-gzip");

                // support both task-file & args-file options for backward compatibility
                string argsFile = getOptionValue(arguments, null, "task-file", null);
                // The task-file or args-file value is the token after the option name; reading it
                // removes both tokens from the list.
                if ( string.IsNullOrEmpty(argsFile) )
                    argsFile = getOptionValue(arguments, null, "args-file", null);

                // Only export-dump-as-file passes this flag on, to exportDumpFile.
                bool includeIncrements = getOption(arguments, null, "include-increments");

                // These flags feed MakeDump's decision on whether the local dump counts as
                // created.
                dumpParams.m_keepLocalBackup = getOption(arguments, null, "keep-local-backup");
                dumpParams.m_keepLocalBackupIfExportFailed = getOption(arguments, null, "keep-local-backup-if-export-failed");

                // At most one of the six selection lists is set, by the matching name or id
                // command; the exclusion lists stay null unless an exclude option was given.
                List<string> Resellers = null;
                List<string> ResellersById = null;
                List<string> Clients = null;
                List<string> ClientsById = null;
                List<string> Domains = null;
                List<string> DomainsById = null;
                List<string> _ExcludeResellers = null;
                List<string> _ExcludeClients = null;
                List<string> _ExcludeDomains = null;

                // All and Server are both set by the server command, AdminInfo by admininfo.
                bool All = false;
                bool Server = false;
                bool AdminInfo = false;

                // A token still starting with '-' was not consumed by any reader above: it is an
                // unknown option, a repeated flag, or a value option written in the wrong form,
                // e.g. '--backup-profile-id 5' leaves both tokens. Tokens without a dash pass on
                // as names.
                if ( arguments.Count > 0 ) {
                    foreach ( string arg in arguments ) {
                        if ( arg.StartsWith("-") || arg.StartsWith("--") ) {
                            throw new ApplicationException(string.Format("Unrecognized option '{0}'", arg));
                        }
                    }
                }

                // Commands only choose what to select. For name and id commands without from-file
                // the remaining arguments list itself is used, so an empty list is still non-null
                // and its Select call later runs with an empty array.
                switch ( command ) {
                    case "admininfo":
                        AdminInfo = true;
                        break;

                    // server selects everything; a from-file list or only-database mode conflicts
                    // with it.
                    case "server":
                        All = Server = true;
                        if ( FromFile != null )
                            throw new ApplicationException("'from-file' option should not be specified with 'server' command");

                        if ( OnlyDatabase ) {
                            throw new ApplicationException("'only-database' option should not be specified with 'server' command");
                        }
                        break;

                    case "resellers-name":
                        if ( FromFile != null )
                            Resellers = loadFromFile(FromFile);
                        else
                            Resellers = arguments;
                        break;

                    case "resellers-id":
                        if ( FromFile != null )
                            ResellersById = loadFromFile(FromFile);
                        else
                            ResellersById = arguments;
                        break;

                    case "clients-name":
                        if ( FromFile != null )
                            Clients = loadFromFile(FromFile);
                        else
                            Clients = arguments;
                        break;

                    case "clients-id":
                        if ( FromFile != null )
                            ClientsById = loadFromFile(FromFile);
                        else
                            ClientsById = arguments;
                        break;

                    case "domains-name":
                        if ( FromFile != null )
                            Domains = loadFromFile(FromFile);
                        else
                            Domains = arguments;
                        break;

                    case "domains-id":
                        if ( FromFile != null )
                            DomainsById = loadFromFile(FromFile);
                        else
                            DomainsById = arguments;
                        break;

                    // Export needs the dump to read, the repository holding it and a destination;
                    // all three are checked before any connection is made.
                    case "export-dump-as-file":
                        if ( string.IsNullOrEmpty(dumpFileName) )
                            throw new ApplicationException("option '--dump-file-name' is required!");
                        if ( string.IsNullOrEmpty(dumpParams.m_repositoryUrl) )
                            throw new ApplicationException("option '--repository-url' is required!");
                        if ( string.IsNullOrEmpty(Output) )
                            throw new ApplicationException("option '--output-file' is required!");
                        break;

                    // An unknown command exits through AppExitException with code -1, printing
                    // only this message and not the help text.
                    default:
                        throw new AppExitException(string.Format("Unkown command '{0}'", command), -1);
                }
                // At most one of only-mail, only-hosting and only-database may be set; only-mail
                // with only-database fails the first check.
                if ( OnlyMail && (OnlyHosting || OnlyDatabase) ) {
                    throw new ApplicationException("'only-mail' option should not be specified with 'only-hosting' or 'only-database' options");
                }
                else if ( OnlyHosting && OnlyDatabase ) {
                    throw new ApplicationException("'only-hosting' option should not be specified with 'only-database' option");
                }

                // Values are matched case-sensitively, so 'Native' is rejected.
                if ( MailContentMode != null ) {
                    switch ( MailContentMode ) {
                        case "native":
                            dumpParams.m_dumpMailContentMode = DumpMailContentMode.NATIVE;
                            break;
                        case "independent":
                            dumpParams.m_dumpMailContentMode = DumpMailContentMode.INDEPENDENT;
                            break;
                        default:
                            throw new ApplicationException(string.Format("Unknown mail format value '{0}'", MailContentMode));
                    }
                }

                if ( MsSqlContentMode != null ) {
                    switch ( MsSqlContentMode ) {
                        case "native":
                            dumpParams.m_msSqlDumpFormat = DumpMsSqlFormat.NATIVE;
                            break;
                        case "script":
                            dumpParams.m_msSqlDumpFormat = DumpMsSqlFormat.SCRIPT;
                            break;
                        case "nativelocal":
                            dumpParams.m_msSqlDumpFormat = DumpMsSqlFormat.NATIVE_LOCAL_SCRIPT_REMOTE;
                            break;
                        case "nativeifpossible":
                            dumpParams.m_msSqlDumpFormat = DumpMsSqlFormat.NATIVE_IF_POSSIBLE;
                            break;
                        default:
                            throw new ApplicationException(string.Format("Unknown mssql database content value '{0}'", MsSqlContentMode));
                    }
                }

                // Examples: '500M' gives 524288000 bytes and is kept; '5K' gives 5120, which is
                // positive but under 10000 and is replaced; '--split=' yields an empty string,
                // parseSplit returns -1, and -1 is kept.
                if ( SplitSize != null ) {
                    dumpParams.m_splitSize = parseSplit(SplitSize);
                    if ( dumpParams.m_splitSize > 0 && dumpParams.m_splitSize < 10000 )
                        dumpParams.m_splitSize = DEF_SPLIT_SIZE;
                }

                // Suspend needs a session path; the check runs only after every option has been
                // parsed.
                if ( dumpParams.m_suspend && string.IsNullOrEmpty(dumpParams.m_sessionPath) )
                    throw new ApplicationException("Suspend option requires session-path is set!");

                // Select Destination
                FtpSettings ftpSettings = null;
                if ( !string.IsNullOrEmpty(Output) ) {
                    ftpSettings = parseOutputFile(Output, FTPUser, FTPPassword, FTPPassiveMode);
                }

                // Export returns here, before exclusions, object selection and dump creation, and
                // never builds a PsaDumpEnv. The source repository is opened from the repository
                // options, the dump name serves as both source and export name, and the output
                // list is written to the session.
                if ( command == "export-dump-as-file" ) {
                    exportDumpFile(null, dumpParams, dumpFileName, dumpFileName, Output, ftpSettings, false, false, false, true, includeIncrements);
                    DumpEnv.writeExecuteResult(dumpParams.m_sessionPath, false);
                    return 0;
                }

                // When both the inline list and the file form are given, the file is read second
                // and replaces the inline list. Inline lists split on commas, so
                // '--exclude-client=a,b' gives [a, b] and an empty value gives one empty entry.
                if ( ExcludeReseller != null )
                    _ExcludeResellers = splitString(ExcludeReseller);
                if ( ExcludeResellerFile != null )
                    _ExcludeResellers = loadFromFile(ExcludeResellerFile);
                if ( ExcludeClient != null )
                    _ExcludeClients = splitString(ExcludeClient);
                if ( ExcludeClientFile != null )
                    _ExcludeClients = loadFromFile(ExcludeClientFile);
                if ( ExcludeDomain != null )
                    _ExcludeDomains = splitString(ExcludeDomain);
                if ( ExcludeDomainFile != null )
                    _ExcludeDomains = loadFromFile(ExcludeDomainFile);

                // The earlier conflict checks mean at most one ONLY_ mode can apply here; with
                // none set the mode is ALL.
                if ( OnlyMail )
                    dumpParams.m_dumpConfigurationMode = DumpConfigurationMode.ONLY_MAIL;
                else if ( OnlyHosting )
                    dumpParams.m_dumpConfigurationMode = DumpConfigurationMode.ONLY_HOSTING;
                else if ( OnlyDatabase )
                    dumpParams.m_dumpConfigurationMode = DumpConfigurationMode.ONLY_DATABASE;
                else
                    dumpParams.m_dumpConfigurationMode = DumpConfigurationMode.ALL;

                // The export target copies m_splitSize as it is now, so split parsing must come
                // first. For FTP the stored URL has its credentials removed and they travel
                // separately from ftpSettings, which already merged URL, options and FTP_PASSWORD.
                if ( ftpSettings != null ) {
                    dumpParams.ExportTarget = new ExportTarget() {
                        Target = ExportTarget.TargetType.SERVER,
                        SplitSize = dumpParams.m_splitSize,
                        Url = Repository.EraseCredentialsFromUrl(Output),
                        Login = ftpSettings.Login,
                        Password = ftpSettings.Password,
                        PassiveMode = ftpSettings.PassiveMode,
                        Ftps = ftpSettings.UseFtps
                    };
                }
                else if ( !string.IsNullOrWhiteSpace(Output) ) {
                    // A non-blank output that is not FTP becomes a FILE target with the path as
                    // given; a whitespace-only output sets no target.
                    dumpParams.ExportTarget = new ExportTarget() {
                        Target = ExportTarget.TargetType.FILE,
                        SplitSize = dumpParams.m_splitSize,
                        Url = Output
                    };
                }

                try {
                    // The environment receives dumpParams itself; later code reads the same
                    // options back through dumpEnv.Params.
                    PsaDumpEnv dumpEnv = new PsaDumpEnv(dumpParams);

                    // Calls run in a fixed order: whole server first, then the explicit name and
                    // id lists, then the exclusions after all selections.
                    if ( All )
                        dumpEnv.SelectAll();
                    if ( Server )
                        dumpEnv.SelectServer();
                    if ( AdminInfo )
                        dumpEnv.SelectAdminInfo();
                    if ( Resellers != null )
                        dumpEnv.SelectResellers(Resellers.ToArray());
                    if ( ResellersById != null )
                        dumpEnv.SelectResellersById(ResellersById.ToArray());
                    if ( Clients != null )
                        dumpEnv.SelectClients(Clients.ToArray());
                    if ( ClientsById != null )
                        dumpEnv.SelectClientsById(ClientsById.ToArray());
                    if ( Domains != null )
                        dumpEnv.SelectDomains(Domains.ToArray());
                    if ( DomainsById != null )
                        dumpEnv.SelectDomainsById(DomainsById.ToArray());

                    // Empty exclusion lists are skipped; a list holding one empty string still
                    // counts as non-empty.
                    if ( _ExcludeResellers != null && _ExcludeResellers.Count > 0 )
                        dumpEnv.ExcludeResellers(_ExcludeResellers.ToArray());
                    if ( _ExcludeClients != null && _ExcludeClients.Count > 0 )
                        dumpEnv.ExcludeClients(_ExcludeClients.ToArray());
                    if ( _ExcludeDomains != null && _ExcludeDomains.Count > 0 )
                        dumpEnv.ExcludeDomains(_ExcludeDomains.ToArray());

                    // Patterns are stored as the raw lines of the file.
                    if ( ExcludePatternFile != null )
                        dumpEnv.Params.m_excludePatterns = loadFromFile(ExcludePatternFile);

                    // Incremental setup runs after selection because it asks dumpEnv for main dump
                    // info; it may set or clear m_incrementalCreationDate and m_lastIndexPath
                    // before the dump runs.
                    if ( UseIncremental || !string.IsNullOrEmpty(dumpParams.m_incrementalCreationDate) )
                        initIncrementalBackupSupport(dumpEnv, Output, ftpSettings);

                    // Size-estimate mode prints two numbers as 'first,second' and returns 0
                    // without dumping; the outer finally still removes any index directory made by
                    // incremental setup. The first argument tells the estimate whether a base
                    // creation date is set.
                    if ( OnlyReadSize ) {
                        dumpEnv.addDebug(string.Format("dumpEnv.Params.m_incrementalCreationDate: {0}", dumpEnv.Params.m_incrementalCreationDate));
                        Tuple<ulong, ulong> estimatedSize = dumpEnv.CalculateBackupSize(!string.IsNullOrWhiteSpace(dumpEnv.Params.m_incrementalCreationDate), UseFTP);
                        Console.WriteLine("{0},{1}", estimatedSize.Item1, estimatedSize.Item2);
                        return 0;
                    }

                    // The finally runs on success and when MakeDump throws; when an export target
                    // exists and the repository does not report the export finished, CancelExport
                    // is called.
                    try {
                        MakeDump(dumpEnv, BackupNode);
                    }
                    finally {
                        if ( dumpEnv.Params.ExportTarget != null && !dumpEnv.Repository.HasExportFinished ) {
                            dumpEnv.Repository.CancelExport();
                        }
                    }
                }
                finally {
                    // m_lastIndexPath names a temporary directory set by
                    // initIncrementalBackupSupport; it is deleted recursively on every exit from
                    // this block if it exists.
                    if ( !string.IsNullOrEmpty(dumpParams.m_lastIndexPath) && Directory.Exists(dumpParams.m_lastIndexPath) ) {
                        Directory.Delete(dumpParams.m_lastIndexPath, true);
                    }
                }

                return 0;
            }
        }

        static private string hideSecrets(List<string> arguments)
        {
            List<string> safeArguments = new List<string>();
            foreach ( string argument in arguments ) {
                // Null entries get index -1 and are passed through unchanged.
                int delimiterIndex = argument == null ? -1 : argument.IndexOf('=');
                if ( delimiterIndex >= 0 ) {
                    string name = argument.Substring(0, delimiterIndex);
                    string value = argument.Substring(delimiterIndex + 1);
                    if ( name.IndexOf("pwd", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0
                        || (value.Contains("://") && value.Contains("@")) ) {
                        safeArguments.Add(name + "=***");
                        continue;
                    }
                }
                safeArguments.Add(argument);
            }
            return string.Join(", ", safeArguments);
        }

        /// <summary>
        /// Dumps, checks, records the result, then either exports or registers the local dump. The
        /// finally around checkDumpFile makes the result file written even if the check throws, and
        /// the export starts only after that.
        /// </summary>
        static void MakeDump(PsaDumpEnv dumpEnv, string backupNode)
        {
            dumpEnv.Dump();
            // An empty main dump name after Dump means the dump failed; throwing here skips the
            // check and the export.
            if ( string.IsNullOrEmpty(dumpEnv.MainDumpFileName) ) {
                throw new ApplicationException("The dump was not created because of previous errors.");
            }

            // main dump was created
            if ( dumpEnv.Params.ExportTarget == null
                || dumpEnv.Params.m_keepLocalBackup
                || dumpEnv.Params.m_keepLocalBackupIfExportFailed ) {
                // The local dump counts as created when nothing will be exported, or when either
                // keep-local option asks to retain it.
                DumpStatus.LocalDumpCreated = true;
            }

            try {
                // Content validation is skipped when an export target exists, since
                // checkDumpFile's flag is set exactly then.
                checkDumpFile(dumpEnv.Repository.Repository, dumpEnv.MainDumpFileName, dumpEnv.Params.ExportTarget != null);
            }
            finally {
                writeDumpResultToDiscovered(dumpEnv);
            }

            // Copy dump to destination
            if ( dumpEnv.Params.ExportTarget != null ) {
                // Only the file name of the main dump is exported. FinishExport closes the export
                // before HasExportFailed and ExportError are read; a failed export becomes a
                // warning, not an exception, so the method continues and still lists the exported
                // files.
                dumpEnv.Repository.ExportFile(Path.GetFileName(dumpEnv.MainDumpFileName));
                dumpEnv.Repository.FinishExport();
                if ( dumpEnv.Repository.HasExportFailed ) {
                    dumpEnv.addWarning(dumpEnv.Repository.ExportError);                    
                    // The execute result is rewritten after the export so it includes the export
                    // warning or the export-created flag.
                    DumpEnv.writeExecuteResult(dumpEnv.Params.m_sessionPath, false);
                }
                else {
                    DumpStatus.ExportDumpCreated = true;
                    DumpEnv.writeExecuteResult(dumpEnv.Params.m_sessionPath, false);
                }
                //.. write list of output files
                writeOutputFiles(dumpEnv.Repository.GetExportedFiles(), dumpEnv.Params.m_sessionPath);
            }
            else {
                // With a backup node the new dump is synced to the cache; sync errors propagate as
                // ApplicationException, unlike check errors.
                if ( !string.IsNullOrEmpty(backupNode) ) {
                    syncCache(dumpEnv.Repository.Repository, dumpEnv.MainDumpFileName);
                }

                // Without an export the list holds only the main dump path.
                writeOutputFiles(new List<string> { dumpEnv.MainDumpFileName }, dumpEnv.Params.m_sessionPath);
            }
        }

        /// <summary>
        /// Writes the run result and stores the session's migration.result in the repository beside
        /// the dump, under the name 'dumpresult_' plus the result string in upper case. A missing
        /// result file skips the upload, and upload errors are only logged at debug level.
        /// </summary>
        static private void writeDumpResultToDiscovered(PsaDumpEnv dumpEnv)
        {
            var result = DumpEnv.writeExecuteResult(dumpEnv.Params.m_sessionPath, false);
            var resultOut = Path.Combine(dumpEnv.Params.m_sessionPath, "migration.result");
            if ( File.Exists(resultOut) ) {
                var dirname = Path.GetDirectoryName(dumpEnv.MainDumpFileName);
                var filename = Path.GetFileNameWithoutExtension(dumpEnv.MainDumpFileName);
                try {
                    dumpEnv.Repository.Repository.AddContentIndexFileToRepository($"dumpresult_{result.ToUpperInvariant()}", resultOut, dirname, filename);
                }
                catch ( Exception e ) {
                    Logger.Debug(string.Format("Unable to write dump result. {0}", e.Message));
                }
            }
        }

        /// <summary>
        /// With a session path the list goes to the file 'dump-name', one path per line, replacing
        /// earlier content; without one it is printed under the heading 'Output files'. Write
        /// errors are passed to Logger.IgnoreError and never thrown.
        /// </summary>
        static private void writeOutputFiles(List<string> files, string sessionPath)
        {
            try {
                if ( sessionPath != null ) {
                    File.WriteAllLines(Path.Combine(sessionPath, "dump-name"), files);
                }
                else {
                    Console.WriteLine("Output files");
                    foreach ( string path in files ) {
                        Console.WriteLine(path);
                    }
                }
            }
            catch ( Exception e ) {
                Logger.IgnoreError(e);
            }
        }

        static private FtpSettings parseOutputFile(string output, string ftpLogin, string ftpPassword, bool usePassive)
        {
            FtpSettings ftpSettings = null;
            if ( output.StartsWith("ftp://") || output.StartsWith("ftps://") ) {
                try {
                    ftpSettings = new FtpSettings();

                    ftpSettings.Host = Repository.GetHostFromUrl(output);
                    ftpSettings.Port = Repository.GetPortFromUrl(output);
                    ftpSettings.Login = Repository.GetLoginFromUrl(output);
                    ftpSettings.Password = Repository.GetPasswordFromUrl(output);

                    string dirName;
                    string fileName;
                    string relativeUrl = Repository.GetRelativePathFromUrl(output);
                    // A URL with no path, or just '/', gives an empty directory and file name,
                    // which buildOutputFileName then fills from the dump name.
                    if ( string.IsNullOrEmpty(relativeUrl) || relativeUrl == "/" ) {
                        ftpSettings.Directory = "";
                        ftpSettings.FileName = "";
                    }
                    else {
                        Repository.DecomposeUrl(relativeUrl, out dirName, out fileName);
                        ftpSettings.Directory = dirName;
                        ftpSettings.FileName = fileName;
                    }

                    if ( !string.IsNullOrEmpty(ftpLogin) )
                        ftpSettings.Login = ftpLogin;

                    if ( !string.IsNullOrEmpty(ftpPassword) )
                        ftpSettings.Password = ftpPassword;

                    if ( string.IsNullOrEmpty(ftpSettings.Login) )
                        ftpSettings.Login = "anonymous";


                    // An anonymous login, in any case, always gets a fixed password; any other
                    // login takes FTP_PASSWORD when that variable is set, overriding both the URL
                    // and --ftp-password values.
                    if ( ftpSettings.Login.Equals("anonymous", StringComparison.OrdinalIgnoreCase) )
                        ftpSettings.Password = "anonymous@ftp.example";
                    else if ( Environment.GetEnvironmentVariable("FTP_PASSWORD") != null )
                        ftpSettings.Password = Environment.GetEnvironmentVariable("FTP_PASSWORD");

                    ftpSettings.PassiveMode = usePassive;

                    // Any parse failure, including one from the Repository URL helpers, is
                    // rethrown with the whole output string in the message.
                    ftpSettings.UseFtps = output.StartsWith("ftps://");
                }
                catch ( Exception ex ) {
                    throw new ApplicationException(string.Format("Cannot parse output file '{0}' [{1}]", output, ex.Message), ex);
                }
            }

            return ftpSettings;
        }

        /// <summary>
        /// Converts a size like '2G' to bytes using powers of 1024; the value is lowercased first,
        /// so 'g' and 'G' both match. '500M' gives 500 × 1048576 = 524288000 and '1T' gives
        /// 1099511627776. Empty input returns -1; a value such as '1.5G' or '2GB', or digits too
        /// large for long.Parse, throws ApplicationException naming the value.
        /// </summary>
        static private long parseSplit(string splitSize)
        {
            long retVal = -1;

            if ( !string.IsNullOrEmpty(splitSize) ) {
                try {
                    Regex reSplitSize = new Regex(@"^(?<size>\d+)(?<mult>[kmgt])?$");
                    Match matchSplitSize = reSplitSize.Match(splitSize.ToLower());
                    if ( matchSplitSize.Success ) {
                        long mult = 1;
                        if ( matchSplitSize.Groups["mult"].Success ) {
                            string multValue = matchSplitSize.Groups["mult"].Value;
                            switch ( multValue ) {
                                case "k":
                                    mult = 1024;
                                    break;
                                case "m":
                                    mult = 1024 * 1024;
                                    break;
                                case "g":
                                    mult = 1024 * 1024 * 1024;
                                    break;
                                case "t":
                                    mult = (long)1024 * 1024 * 1024 * 1024;
                                    break;
                                default:
                                    throw new ApplicationException(string.Format("Unknown multiplier '{0}'", matchSplitSize.Groups["mult"].Value));
                            }
                        }

                        // With no suffix mult stays 1, so '4096' means 4096 bytes.
                        retVal = long.Parse(matchSplitSize.Groups["size"].Value) * mult;
                    }
                    else {
                        throw new ApplicationException("Invalid value");
                    }
                }
                catch ( Exception ex ) {
                    throw new ApplicationException(string.Format("Cannot parser split size value '{0}' [{1}]", splitSize, ex.Message), ex);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Strips one pair of matching outer quotes, double or single, e.g. '"-v"' becomes '-v';
        /// mismatched quotes are left alone. The readers use the stripped form to test tokens and,
        /// for '=' values, to take the value, while removal always acts on the list entry.
        /// </summary>
        static private string parseArgument(string argument)
        {
            if ( !string.IsNullOrEmpty(argument) ) {
                if ( argument.StartsWith("\"") && argument.EndsWith("\"") || argument.StartsWith("'") && argument.EndsWith("'") )
                    argument = argument.Substring(1, argument.Length - 2);
            }
            return argument;
        }

        /// <summary>
        /// Counts verbosity and removes the tokens it counts. "-vvv" adds 3 and "--verbose" adds 1,
        /// and repeated tokens add together. A token like "-verbose" has a letter other than v
        /// after the dash, so it counts 0 and is left in place. The count is added to the default
        /// level 2, so no verbose token gives 2, a single -v gives 3 and -vv gives 4.
        /// </summary>
        static private int getVerboseLevel(List<string> arguments)
        {
            int retVal = 0;

            int index = 0;
            while ( index < arguments.Count ) {
                string argument = parseArgument(arguments[index]);

                if ( argument.StartsWith("-v") ) {
                    int count = 0;
                    for ( int i = 1; i < argument.Length; i++ ) {
                        if ( argument[i] == 'v' )
                            count++;
                        else {
                            count = 0;
                            break;
                        }
                    }

                    // The index only advances when nothing was removed, because RemoveAt shifts
                    // the next token into the current slot.
                    if ( count > 0 ) {
                        arguments.RemoveAt(index);
                        retVal += count;
                    }
                    else
                        index++;
                }
                else if ( argument == "--verbose" ) {
                    retVal += 1;
                    arguments.RemoveAt(index);
                }
                else
                    index++;
            }

            retVal += 2;        // default value

            return retVal;
        }

        /// <summary>
        /// Matches a token exactly: '-' plus shortValue or '--' plus longValue, case-sensitive.
        /// Comparing the longer of the two lengths means neither a longer nor a shorter token
        /// matches, so '-zz' or '--suspended' is not taken for '-z' or '--suspend'. Only the first
        /// match is removed; a repeated flag leaves a copy that _Main rejects as unrecognized.
        /// </summary>
        static private bool getOption(List<string> arguments, string shortValue, string longValue)
        {
            for ( int i = 0; i < arguments.Count; i++ ) {
                string argument = parseArgument(arguments[i]);

                if ( shortValue != null && argument.StartsWith("-") && string.Compare(argument, 1, shortValue, 0, Math.Max(argument.Length - 1, shortValue.Length), false) == 0 ) {
                    arguments.RemoveAt(i);
                    return true;
                }
                if ( longValue != null && argument.StartsWith("--") && string.Compare(argument, 2, longValue, 0, Math.Max(argument.Length - 2, longValue.Length), false) == 0 ) {
                    arguments.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null when absent, '' for '--name=' or for a space-form name at the end,
        /// otherwise the value, and removes the tokens it used. The name is matched first as a
        /// prefix and then exactly: for '--exclude-client-file=x' and name 'exclude-client' the
        /// prefix matches, but the part before '=' is 'exclude-client-file', so the token is
        /// skipped.
        /// </summary>
        static private string getOptionValue(List<string> arguments, string shortValue, string longValue, string delimiter)
        {
            for ( int i = 0; i < arguments.Count; i++ ) {
                string argument = parseArgument(arguments[i]);

                string option = null;
                if ( shortValue != null && argument.StartsWith("-") && string.Compare(argument, 1, shortValue, 0, shortValue.Length, false) == 0 ) {
                    argument = argument.Substring(1);
                    option = shortValue;
                }
                else if ( longValue != null && argument.StartsWith("--") && string.Compare(argument, 2, longValue, 0, longValue.Length, false) == 0 ) {
                    argument = argument.Substring(2);
                    option = longValue;
                }
                if ( option != null ) {
                    if ( string.IsNullOrEmpty(delimiter) ) {
                        // Space form: the token must equal the name exactly, and the following
                        // token is taken as it stands, without quote stripping and even if it
                        // starts with '-'.
                        if ( argument == option ) {
                            if ( i + 1 < arguments.Count ) {
                                string retVal = arguments[i + 1];

                                arguments.RemoveAt(i);
                                arguments.RemoveAt(i); // second from index after previous remove
                                return retVal;
                            }
                            else {
                                arguments.RemoveAt(i);
                                return "";
                            }
                        }
                    }
                    else {
                        int delimiterIndex = argument.IndexOf(delimiter);

                        // Spaces around the name before '=' are trimmed. Outer quotes on the value
                        // are removed when its first and last characters match, so
                        // '--description="a b"' gives 'a b'.
                        if ( (delimiterIndex >= 0) && (argument.Substring(0, delimiterIndex).Trim() == option) ) {
                            arguments.RemoveAt(i);

                            string retVal = argument.Substring(delimiterIndex + 1);
                            if ( retVal.StartsWith("\"") || retVal.StartsWith("'") ) {
                                if ( retVal[0] == retVal[retVal.Length - 1] )
                                    retVal = retVal.Substring(1, retVal.Length - 2);
                            }

                            return retVal;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Splits on commas without trimming, so 'a, b' keeps the leading space in ' b'. Any
        /// failure is rethrown with the input in the message.
        /// </summary>
        static private List<string> splitString(string Data)
        {
            try {
                List<string> retVal = new List<string>(Data.Split(','));

                if ( retVal.Count == 0 ) {
                    throw new ApplicationException("The list is empty");
                }

                return retVal;
            }
            catch ( Exception ex ) {
                throw new ApplicationException(string.Format("Cannot split string '{0}' [{1}]", Data, ex.Message), ex);
            }
        }


        /// <summary>
        /// Reads every line as one entry, blank lines included; a file with no lines, or one that
        /// cannot be read, raises ApplicationException naming the file.
        /// </summary>
        static private List<string> loadFromFile(string fileName)
        {
            try {
                List<string> retVal = new List<string>();

                using ( StreamReader sr = new StreamReader(fileName) ) {
                    while ( sr.Peek() >= 0 )
                        retVal.Add(sr.ReadLine());
                }

                if ( retVal.Count == 0 ) {
                    throw new ApplicationException("The file is empty");
                }

                return retVal;
            }
            catch ( Exception ex ) {
                throw new ApplicationException(string.Format("Cannot read file '{0}' [{1}]", fileName, ex.Message), ex);
            }
        }

        /// <summary>
        /// Converts the local dump and validates it, skipping content validation when asked. Errors
        /// are registered through Logger.RegisterError and swallowed, so a failed check does not
        /// stop MakeDump from writing results and exporting.
        /// </summary>
        static private void checkDumpFile(Repository repository, string dumpFileName, bool skipContentValidation)
        {
            try {
                repository.EnableFeedbackReport();
                repository.ConvertLocalDump(dumpFileName);
                repository.CheckDump(dumpFileName, skipContentValidation);
            }
            catch ( Exception e ) {
                ApplicationException ex = new ApplicationException(string.Format("Cannot check dump file '{0}' at '{1}", dumpFileName, repository.getRepositoryUrl()), e);
                Logger.RegisterError(ex);
            }
        }

        /// <summary>
        /// Syncs the cache entry of the given dump; failures are rethrown wrapped with the dump
        /// name and repository URL.
        /// </summary>
        static private void syncCache(Repository repository, string dumpFileName)
        {
            try {
                repository.SyncCache(dumpFileName, true);
            }
            catch ( Exception ex ) {
                throw new ApplicationException(string.Format("Unable to sync cache for '{0}' at '{1}", dumpFileName, repository.getRepositoryUrl()), ex);
            }
        }

        /// <summary>
        /// Copies a dump from srcRepo to the destination described by ftp or outputFile, then
        /// deletes it from the source. When srcRepo is null, a repository is opened from the
        /// DumpParams URL and login, with the stored password passed through DecryptPassword.
        /// Errors are rethrown as ApplicationException naming the dump and output, and the
        /// destination connection is closed whenever it was opened.
        /// </summary>
        static private void exportDumpFile(
            Repository srcRepo,
            DumpParams dumpParams,
            string dumpFileName,
            string exportFileName,
            string outputFile,
            FtpSettings ftp,
            bool removeLocalBackupAfterError,
            bool usePrefix,
            bool setDefExt,
            bool printOutputFiles,
            bool includeIncrements)
        {
            Repository destRepo = null;
            try {
                if ( srcRepo == null ) {
                    // m_verboseLevel comes from getVerboseLevel, which adds 2, so this flag is
                    // true on the path from _Main.
                    srcRepo = new Repository(dumpParams.m_verboseLevel > 0);
                    srcRepo.ConnectToStd(dumpParams.m_repositoryUrl, dumpParams.m_repositoryLogin, Psafactory.psa.DecryptPassword(dumpParams.m_repositoryPassword));
                }

                string outputDir;
                string destinationFileName;
                destRepo = connectToRepository(dumpParams, ftp, outputFile, out outputDir, out destinationFileName);

                string extension;
                string destFileName;
                // buildOutputFileName decides the base name and extension; ExportToRepo receives
                // the split size and fills outputFiles with the names it wrote.
                buildOutputFileName(exportFileName, ftp, usePrefix, setDefExt, destinationFileName, out extension, out destFileName);

                //.. Write Dump
                List<string> outputFiles = new List<string>();
                try {
                    srcRepo.ExportToRepo(
                        dumpFileName,
                        destRepo,
                        string.Empty,
                        destFileName,
                        extension,
                        0,
                        dumpParams.m_splitSize,
                        outputFiles,
                        null,
                        includeIncrements);
                }
                catch ( Exception ) {
                    // On export failure the source dump name is added to the list and the list is
                    // written, so the session still names a file; with removeLocalBackupAfterError
                    // the source dump is deleted, and a delete failure is only logged. The
                    // original exception is then rethrown and wrapped by the outer catch.
                    outputFiles.Add(dumpFileName);
                    writeOutputFiles(outputFiles, dumpParams.m_sessionPath);

                    if ( removeLocalBackupAfterError ) {
                        try {
                            srcRepo.DeleteDump(dumpFileName);
                        }
                        catch ( Exception ex ) {
                            Logger.Error(string.Format("Cannot delete dump '{0}' at '{1}' [{2}]", destinationFileName, dumpParams.m_repositoryUrl, ex.Message), ex);
                        }
                    }
                    throw;
                }

                //.. Remove local file
                srcRepo.DeleteDump(dumpFileName);

                //.. write list of output files
                if ( printOutputFiles ) {
                    // Each exported name is joined to outputDir with Path.Combine before the list
                    // is written.
                    for ( int i = 0; i < outputFiles.Count; i++ ) {
                        outputFiles[i] = Path.Combine(outputDir, outputFiles[i]);
                    }

                    writeOutputFiles(outputFiles, dumpParams.m_sessionPath);
                }
            }
            catch ( Exception e ) {
                throw new ApplicationException(string.Format("Cannot export dump file '{0}' to '{1}' [{2}]", dumpFileName, outputFile, e.Message), e);
            }
            finally {
                try {
                    if ( destRepo != null )
                        destRepo.Disconnect();
                }
                catch ( Exception ex ) {
                    Logger.Debug(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Produces the destination base name and extension. With usePrefix, a name like
        /// 'site_info_0123456789.zip' gives onlyName 'site' and prefix '_0123456789'; a name that
        /// does not match is logged and both stay empty. An FTP file name takes precedence and
        /// drops the prefix; otherwise a given fileName keeps its base plus the prefix, and an
        /// empty one falls back to onlyName plus prefix.
        /// </summary>
        static private void buildOutputFileName(string exportFileName, FtpSettings ftp, bool usePrefix, bool setDefExt, string fileName, out string ext, out string destinationFileName)
        {
            string prefix = string.Empty;
            string onlyName = string.Empty;
            if ( usePrefix ) {
                Regex reDumpName = new Regex(@"(?<file>.*)_info(?<prefix>_\d{10}(_\d{10})?)(?:\.zip|\.xml)$");
                Match matchDumpName = reDumpName.Match(Path.GetFileName(exportFileName.ToLower()));
                if ( matchDumpName.Success ) {
                    prefix = matchDumpName.Groups["prefix"].Value;
                    onlyName = matchDumpName.Groups["file"].Value;
                }
                else {
                    Logger.Error(string.Format("Invalid dump file name '{0}'. Cannot determine backup prefix.", exportFileName));
                }
            }

            ext = Path.GetExtension(fileName);
            // setDefExt forces '.zip' unless an FTP file name later supplies its own extension.
            // For export-dump-as-file both flags are false, so a fileName 'out.tar' gives 'out'
            // and '.tar'.
            if ( setDefExt )
                ext = ".zip";


            if ( ftp != null ) {
                if ( string.IsNullOrEmpty(ftp.FileName) ) {
                    destinationFileName = onlyName + prefix;
                }
                else {
                    destinationFileName = Path.GetFileNameWithoutExtension(ftp.FileName);
                    ext = Path.GetExtension(ftp.FileName);
                }
            }
            else {
                if ( string.IsNullOrEmpty(fileName) ) {
                    destinationFileName = onlyName + prefix;
                }
                else {
                    destinationFileName = Path.GetFileNameWithoutExtension(fileName) + prefix;
                }
            }
        }

        /// <summary>
        /// Prepares an incremental dump by finding the full dump it builds on and, for an output
        /// destination, extracting that backup's index. Inside the repository work, a missing base
        /// or any error clears m_incrementalCreationDate, so a full dump is made instead. The
        /// caller passes the output path as localFile, null when no output was given.
        /// </summary>
        static private void initIncrementalBackupSupport(DumpEnv dumpEnv, string localFile, FtpSettings ftp)
        {
            DumpParams dumpParams = dumpEnv.Params;
            string servername = "";
            string opType = "";
            string backupObjectId = "";

            // Without an explicit creation date, the main dump's server name, operation type and
            // object id are fetched for the base search; an empty server name returns at once
            // without setting a creation date.
            if ( string.IsNullOrEmpty(dumpParams.m_incrementalCreationDate) ) {
                Tuple<string, string, string, string> res = dumpEnv.GetMainDumpInfo();
                servername = res.Item1;
                opType = res.Item2;
                backupObjectId = res.Item3;
                if ( string.IsNullOrEmpty(servername) ) {
                    return;
                }
            }
            else {
                // option --incremental-creation-date ( create specific increment dump by creation date of the dump )
                dumpEnv.Params.m_incrementalCreationDate = dumpParams.m_incrementalCreationDate;
            }


            Logger.Debug("Initialize incremental backup support");

            Repository repo = null;
            try {
                // With no output the environment's own repository is searched; otherwise the
                // output destination is opened, and only that connection is closed in the finally.
                if ( localFile == null )
                    repo = dumpEnv.Repository.Repository;
                else {
                    string outputDir;
                    string destinationFileName;
                    repo = connectToRepository(dumpParams, ftp, localFile, out outputDir, out destinationFileName);
                }

                IncrementalBase incrBase = null;
                if ( string.IsNullOrEmpty(dumpEnv.Params.m_incrementalCreationDate) ) {
                    // try find base 
                    try {
                        Logger.Debug("Search for base dump for increments");
                        // The search is marked local only when there is neither an FTP target nor
                        // an output path.
                        bool localRepo = ftp == null && localFile == null;

                        List<string> extensionMarkers = new List<string>();
                        if ( dumpParams.ExtensionMarkers != null )
                            extensionMarkers.AddRange(dumpParams.ExtensionMarkers);

                        // Search errors are only logged; incrBase stays null, so no creation date
                        // is set.
                        incrBase = repo.GetIncrementalBase(dumpParams.m_backupProfileName, servername, opType, backupObjectId, extensionMarkers, localRepo);
                    }
                    catch ( Exception ex ) {
                        Logger.Debug(string.Format("Unable to find base dump for increments, full dump will be performed instead: {0}", ex.Message), ex.ToString());
                    }

                    // A found base supplies the creation date and, when present, the newest
                    // increment whose index is loaded below.
                    if ( incrBase != null && !string.IsNullOrEmpty(incrBase.fullDumpTimestamp) ) {
                        dumpEnv.Params.m_incrementalCreationDate = incrBase.fullDumpTimestamp;
                        Logger.Debug(string.Format("Found base dump timestamp '{0}'", incrBase.fullDumpTimestamp));

                        if ( !string.IsNullOrEmpty(incrBase.lastIncrementFile) ) {
                            dumpEnv.Params.m_lastIncrementFile = incrBase.lastIncrementFile;
                            Logger.Debug(string.Format("Latest increment '{0}'", incrBase.lastIncrementFile));
                        }
                    }
                }

                // Extract index of the latest backup
                if ( !string.IsNullOrEmpty(dumpEnv.Params.m_incrementalCreationDate) ) {
                    // Index extraction happens only for an output destination. With an explicit
                    // --incremental-creation-date there is no incrBase, so the increment name is
                    // empty and loadIndexFromExternalRepository returns true without extracting;
                    // the temporary path is still recorded, and _Main removes it if it exists.
                    if ( !string.IsNullOrEmpty(localFile) ) {
                        string lastIndexPath = CommonEnv.GetTempDirName("pam-iibs-index");
                        String LastIncrementFile = incrBase != null ? incrBase.lastIncrementFile : "";
                        if ( loadIndexFromExternalRepository(repo, dumpEnv.Params, localFile, ftp, lastIndexPath, LastIncrementFile) ) {
                            dumpEnv.Params.m_lastIndexPath = lastIndexPath;
                        } else
                            // cannot extract latest index, create full standalone dump
                            dumpEnv.Params.m_incrementalCreationDate = "";
                    }                    
                }

                if ( string.IsNullOrEmpty(dumpEnv.Params.m_incrementalCreationDate) ) {
                    Logger.Debug("No base found for incremental backup, full dump will be created instead");
                }
            }
            catch ( Exception ex ) {
                // Any error inside this try, connection failures included, clears the creation
                // date and logs a warning, so a full dump follows.
                dumpEnv.Params.m_incrementalCreationDate = "";
                Logger.Warning("Unable to load previous backup index required for making incremental backup, full dump will be created instead");
                Logger.Debug(ex.ToString());
            }
            finally {
                // The environment's own repository is left open because dumpEnv still uses it.
                if ( repo != null && repo != dumpEnv.Repository.Repository )
                    repo.Disconnect();
            }
        }

        /// <summary>
        /// Extracts the last increment's index into outDir when one is named. An extraction error is
        /// logged as a warning and returns false, so that a full dump is made instead.
        /// </summary>
        static private bool loadIndexFromExternalRepository(Repository dstRepo, DumpParams dumpParams, string localFile, FtpSettings ftp, string outDir, string lastIncrementFile)
        {
            if ( !string.IsNullOrEmpty(lastIncrementFile) ) {
                // extract the latest index to the outputIndexPath
                try {
                    Logger.Debug(string.Format("Load index of the last increment '{0}'", lastIncrementFile));
                    dstRepo.ExtractIndexFromPackedDump(lastIncrementFile, outDir);
                }
                catch ( Exception ) {
                    Logger.Warning("Unable to load previous backup index required for making incremental backup, full dump will be created instead");
                    return false;
                }
            }

            // An empty increment name means there is nothing to extract, which counts as success.
            return true;
        }

        static private Repository connectToRepository(DumpParams dumpParams, FtpSettings ftp, string localFile, out string outputDir, out string fileName)
        {
            Repository retVal = new Repository(dumpParams.m_verboseLevel > 0);

            if ( ftp != null ) {
                string schema = ftp.UseFtps ? "ftps" : "ftp";
                var strPort = string.IsNullOrEmpty(ftp.Port) ? "" : $":{ftp.Port}";
                outputDir = $"{schema}://{ftp.Host}{strPort}/{ftp.Directory}".Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                fileName = ftp.FileName;

                retVal.Connect(outputDir, ftp.Login, Psafactory.psa.DecryptPassword(ftp.Password), ftp.PassiveMode);
            }
            else {
                outputDir = "";
                fileName = "";

                // A local path is split by Repository.DecomposeUrl into directory and file name,
                // and the directory is opened without credentials.
                Repository.DecomposeUrl(localFile.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), out outputDir, out fileName);
                retVal.Connect(outputDir, null, null);
            }

            return retVal;
        }
    }
}

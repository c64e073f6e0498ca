/*
 * Plain FTP connection settings, with every value including the port kept as a public field, plus
 * an exception that carries an exit code.
 */
using System;

namespace torvovio
{
    class FtpSettings
    {
        public string Host;
        public string Port;
        public string Login;
        public string Password;
        public string Directory;
        public string FileName;
        public bool PassiveMode;
        public bool UseFtps;
    }
    class AppExitException : Exception {
        public int exitCode;
        /// <summary>
        /// The message goes to the base Exception, and the exit code is kept separately in its own
        /// field.
        /// </summary>
        public AppExitException(string msg, int exitCode):base(msg) {
            this.exitCode = exitCode;
        }
    }

}

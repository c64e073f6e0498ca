/*
 * Runs the tool's command line through a Session and checks the exit codes, the usage text, the
 * error reports and the debug output. Failures are expected to exit with 255 and leave a result
 * that starts with "status: error". Each test disposes its Session through a using block.
 */
using System.IO;
using Xunit;

namespace torvovio.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void HelpPrintsUsage()
        {
            using ( Session session = new Session() ) {
                // Five argument sets, including no arguments at all, must each exit with 0 and
                // print the same usage text. One session serves all five runs.
                foreach ( string[] args in new[] { new string[0], new[] { "help" }, new[] { "-h" }, new[] { "--help" }, new[] { "?" } } ) {
                    Assert.Equal(0, session.Run(args));
                    Assert.StartsWith("Usage: torvovio <command>", session.Out);
                }
            }
        }

        [Fact]
        public void UnknownCommandFails()
        {
            using ( Session session = new Session() ) {
                Assert.Equal(255, session.Run("frobnicate", "--session-path=" + session.SessionPath));
                Assert.Contains("Unkown command 'frobnicate'", session.Out);
                Assert.StartsWith("status: error", session.Result);
            }
        }

        [Theory]
        [InlineData("--bogus", "Unrecognized option '--bogus'")]
        [InlineData("--owner-type=x", "'owner-type' option should be used with '--owner-uid' option!")]
        [InlineData("--mail-content=bad", "Unknown mail format value 'bad'")]
        public void OptionErrorsAreReported(string option, string message)
        {
            using ( Session session = new Session() ) {
                Assert.Equal(255, session.Run("server", "--session-path=" + session.SessionPath, option));
                Assert.StartsWith("status: error", session.Result);
                Assert.Contains("error: " + message, session.Result);
                // Every line of migration.result in the session folder must also appear on the
                // error stream, so the result file and stderr report the same errors.
                foreach ( string line in File.ReadAllLines(Path.Combine(session.SessionPath, "migration.result")) )
                    Assert.Contains(line, session.Err);
            }
        }

        [Fact]
        public void VerboseShowsDebugLines()
        {
            using ( Session session = new Session() ) {
                // The same unknown command runs twice in one session. Only the run with -v may
                // write DEBUG lines to stderr.
                session.Run("frobnicate", "--session-path=" + session.SessionPath);
                Assert.DoesNotContain("DEBUG", session.Err);
                session.Run("frobnicate", "--session-path=" + session.SessionPath, "-v");
                Assert.Contains("DEBUG", session.Err);
            }
        }
    }
}

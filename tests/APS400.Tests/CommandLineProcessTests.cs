/*
 * Runs a shell command through CommandLineProcess and checks its exit code, the lines raised
 * through OutputDataReceive and the joined Output. It then runs pwd from another current directory
 * to check which working directory the program gets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using APS400nServer.Net.Application;
using Xunit;

namespace APS400.Tests
{
    /// <summary>
    /// Job 31: an external program is run and its output lines are forwarded.
    /// </summary>
    public class CommandLineProcessTests
    {
        [Fact]
        public void ExitCodeAndNonEmptyLinesComeBack()
        {
            CommandLineProcess process = new CommandLineProcess();
            List<string> lines = new List<string>();
            // The lock guards the list in case the handler is called from a thread other than the
            // test's own.
            process.OutputDataReceive += (s, e) => { lock (lines) { lines.Add(e.Data); } };

            int exitCode = process.Do("/bin/sh", "-c \"echo first; echo; echo second; exit 3\"");

            Assert.Equal(3, exitCode);
            // The bare echo's empty line is dropped, and Output below joins the remaining lines
            // with no separator.
            Assert.Equal(new[] { "first", "second" }, lines);
            Assert.Equal("firstsecond", process.Output);

            // The program runs in the service's folder, whatever the current directory.
            string current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Path.GetTempPath();
            try
            {
                CommandLineProcess pwd = new CommandLineProcess();
                pwd.Do("/bin/pwd", string.Empty);
                // The expected folder is the one holding the assembly, not the temp folder set as
                // the current directory above.
                Assert.Equal(Path.GetDirectoryName(typeof(CommandLineProcess).Assembly.Location), pwd.Output);
            }
            finally
            {
                // Restored so that later tests in the same process see the original directory.
                Environment.CurrentDirectory = current;
            }
        }
    }
}

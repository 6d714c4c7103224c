/*
 * Runs Program's database setup and stored-procedure calls against the file HOWTO-CLRPROC.vdb3,
 * checking what they print to the console and what objects they write to that file. xUnit builds a
 * new instance for each test, so the constructor deletes the file and redirects Console output
 * into a fresh StringWriter before every test; each test therefore starts with no database and
 * sees only its own output.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace ExampleSQL.Tests
{
    // The tests share the database file in the test folder, so they stay in one class and run one at a time.
    public class ProgramTests
    {
        private readonly StringWriter output = new StringWriter();

        public ProgramTests()
        {
            File.Delete("HOWTO-CLRPROC.vdb3");
            Console.SetOut(output);
        }

        [Fact]
        public void MainEchoesTheLiteralOnEveryRun()
        {
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            main.Invoke(null, new object[] { new string[0] });
            main.Invoke(null, new object[] { new string[0] });
            // Main is run twice on the same file, and the echo line must appear once for each run.
            Assert.Equal(2, Regex.Matches(output.ToString(), "Returned from StoredProc: @inputstring").Count);
        }

        [Fact]
        public void BuildDatabaseRecordsTableIdentityAndIndex()
        {
            Program.BuildDatabase();
            string[] objects = File.ReadAllLines("HOWTO-CLRPROC.vdb3");
            Assert.Contains("table.test=col0 BigInt,col1 VarChar(2000)", objects);
            Assert.Contains("identity.test.col0=1000,1", objects);
            Assert.Contains("index.test.idxCol0=col0 primary unique", objects);
        }

        [Fact]
        public void CallAfterDetachFails()
        {
            Program.BuildDatabase();
            Program.AttachCLRProcSQL();
            Program.RegisterEchoSQL();
            Program.DetachCLRProcSQL();
            Program.CallProcSQL();
            // The whole output must begin with the exception text, so none of the four setup calls
            // may print anything before it.
            Assert.StartsWith("Exception: ", output.ToString());
        }
    }
}

/*
 * Builds a fresh VistaDB database, loads a .NET assembly into it, exposes one of the assembly's
 * methods as a stored procedure, calls that procedure with a string and prints what it returns,
 * then drops the assembly. Main runs these steps in a fixed order, because each one depends on the
 * one before it: the procedure can only be registered once the assembly exists, and it must be
 * called before the assembly is dropped. Every SQL step opens its own connection using a literal
 * connection string, so the file named in those strings must match DatabaseName.
 */
using System;
using System.Text;
using VistaDB;
using VistaDB.Provider;
using System.Data.SqlClient;
using VistaDB.DDA;
using System.IO;
using System.Diagnostics;

namespace ExampleSQL
{
    class Program
    {
        private const string DatabaseName = "HOWTO-CLRPROC.vdb3";

        static void Main(string[] args)
        {
            Console.WriteLine("Example SQL app for demonstration of CLR Procs");

            // Removing a file left by an earlier run lets BuildDatabase create the database anew
            // each time.
            if (File.Exists(DatabaseName))
                File.Delete(DatabaseName);

            BuildDatabase();
            AttachCLRProcSQL();
            RegisterEchoSQL();
            CallProcSQL();
            DetachCLRProcSQL();
        }
        public static void AttachCLRProcSQL()
        {
            VistaDBConnection conSQL = new VistaDBConnection("Data Source=HOWTO-CLRPROC.vdb3");
            VistaDBCommand cmdSQL = new VistaDBCommand("CREATE ASSEMBLY HOWTO FROM 'HOWTO.DLL'", conSQL);
            conSQL.Open();
            try
            {
                cmdSQL.ExecuteNonQuery();
            }
            finally
            {
                conSQL.Close();
                conSQL.Dispose();
                conSQL = null;
            }
        }
        public static void RegisterEchoSQL()
        {
            VistaDBConnection conSQL = new VistaDBConnection("Data Source=HOWTO-CLRPROC.vdb3");
            // The external name begins with HOWTO, the assembly that AttachCLRProcSQL created, so
            // this step fails if that one has not run.
            VistaDBCommand cmdSQL = new VistaDBCommand("CREATE PROCEDURE EchoString AS EXTERNAL NAME 'HOWTO.HOWTO.ProcTest.EchoString'", conSQL);
            conSQL.Open();
            try
            {
                cmdSQL.ExecuteNonQuery();
            }
            finally
            {
                conSQL.Close();
            }
        }
        public static void CallProcSQL()
        {
            VistaDBConnection conSQL = new VistaDBConnection("Data Source=HOWTO-CLRPROC.vdb3");
            try
            {
                VistaDBCommand cmdSQL = new VistaDBCommand("exec EchoString('@inputstring')", conSQL);
                cmdSQL.Parameters.Add("@inputstring", string.Empty);
                cmdSQL.Parameters["@inputstring"].Value = "Hello World";
                conSQL.Open();
                VistaDBDataReader drSQL = cmdSQL.ExecuteReader();
                // Only the first column of the first row is read; an empty result prints the
                // failure message instead.
                if (drSQL.Read())
                {
                    Console.WriteLine("Returned from StoredProc: " + drSQL.GetString(0));
                }
                else
                {
                    Console.WriteLine("Failed to read anything back from the Stored Proc");
                }
                drSQL.Close();
                drSQL.Dispose();
                drSQL = null;
            }
            catch (Exception e)
            {
                // Errors here are printed and swallowed, so Main still goes on to drop the
                // assembly when the call fails.
                Console.WriteLine("Exception: " + e.ToString());
            }
            finally
            {
                conSQL.Close();
            }
        }
        public static void DetachCLRProcSQL()
        {
            VistaDBConnection conSQL = new VistaDBConnection("Data Source=HOWTO-CLRPROC.vdb3");
            VistaDBCommand cmdSQL = new VistaDBCommand("DROP ASSEMBLY HOWTO", conSQL);
            conSQL.Open();
            try
            {
                cmdSQL.ExecuteNonQuery();
            }
            finally
            {
                conSQL.Close();
                conSQL.Dispose();
                conSQL = null;
            }
        }
        public static void BuildDatabase()
        {
            IVistaDBDDA _oDDA;

            _oDDA = VistaDBEngine.Connections.OpenDDA();
            Debug.Assert(_oDDA != null, "Could not initialize the DDA Object");
            // The database is created on the same file that the SQL steps later open through their
            // connection strings.
            IVistaDBDatabase _oDB = _oDDA.CreateDatabase(DatabaseName, false, null, 1, 0, false);

            IVistaDBTableSchema schema = _oDB.NewTable("test");
            schema.AddColumn("col0", VistaDBType.BigInt);
            schema.AddColumn("col1", VistaDBType.VarChar, 2000);

            IVistaDBTable table = _oDB.CreateTable(schema, false, false);

            // The identity is seeded at 1000 with step 1, so the first row gets col0 1000 and the
            // second gets 1001.
            table.CreateIdentity("col0", "1000", "1");
            table.CreateIndex("idxCol0", "col0", true, true);

            // The table is closed before the database that owns it, and the database before the
            // DDA object that created it.
            table.Close();
            table.Dispose();
            table = null;
            _oDB.Close();
            _oDB.Dispose();
            _oDB = null;
            _oDDA.Dispose();
            _oDDA = null;
        }

    }
}

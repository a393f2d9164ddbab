/*
 * Attaches a SQL Server database during setup and, on uninstall, detaches it and deletes its
 * folder; RunInstaller lets the setup runtime find and run this class. Install switches the SQL
 * service's logon to LocalSystem, reads dbname, mdf and ldf from the installer parameters,
 * detaches any database already using that name, attaches the given files, then runs an embedded
 * grant script. Uninstall reads dbname and removedir, detaches the database if it exists, then
 * deletes the directory. The helpers read the name and paths from fields, so Install or Uninstall
 * must fill those fields before calling them.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Configuration.Install;
using System.Collections;
using System.Collections.Specialized;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.SqlServer;
using Microsoft.Win32;
using System.Security.Principal;
using WMI;

using System.Security.AccessControl;
using System.Text;

namespace TalraRen.Database.Installer
{
    [System.ComponentModel.RunInstaller(true)]
    public class SqlInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Both use Windows authentication against one fixed local instance; master serves the
        /// existence check, attach and detach.
        /// </summary>
        private string masterConnection = @"Server=(local)\ELDATIX2005; Initial Catalog=master; Integrated Security=SSPI;";
        /// <summary>
        /// GrantUsers always runs against the catalog named here, whatever dbname was passed.
        /// </summary>
        private string talrarenConnection = @"Server=(local)\ELDATIX2005; Initial Catalog=TalraRen; Integrated Security=SSPI;";

        /// <summary>
        /// Set by Install or Uninstall from Context.Parameters; empty until then.
        /// </summary>
        private string dBName = "";
        private string dBMDF = "";
        private string dBLDF = "";
        private string dBDir = "";

        public SqlInstaller()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // Runs before the attach; ChangeLogonType swallows its own errors, so setup continues
            // even if the logon change fails.
            ServiceAccount.ChangeLogonType("MSSQL$ELDATIX2005");

            StringDictionary sDict = Context.Parameters;
            // StringDictionary stores keys in lowercase, so the check ignores case; a key that is
            // present with an empty value still passes.
            ValidateParameters(sDict, new string[] { "dbname", "mdf", "ldf" });
            dBName = sDict["dbname"].ToString();
            dBMDF = sDict["mdf"].ToString();
            dBLDF = sDict["ldf"].ToString();

            // Detaching first avoids a duplicate-name failure in CREATE DATABASE FOR ATTACH; any
            // sessions on that database are killed on the way.
            if (DatabaseExists())
            {
                DetachDatabase();
            }
            try
            {
                // AttachDatabase shows its SQL errors in a message box and fails the install, so
                // GrantUsers does not run after a failed attach.
                AttachDatabase();
                GrantUsers();
            }
            catch (InstallException)
            {
                throw;
            }
            catch (Exception exc)
            {
                // Errors that are not InstallException reach this point, for example a failed
                // connection open in AttachDatabase, which happens outside its own try; they are
                // shown and swallowed, so Install returns normally.
                MessageBox.Show("ATTACH " + exc.Message);
            }

        }

        public override void Uninstall(IDictionary stateSaver)
        {
            base.Uninstall(stateSaver);

            StringDictionary sDict = Context.Parameters;
            // removedir must be supplied, even though an empty value makes RemoveDirectory do
            // nothing.
            ValidateParameters(sDict, new string[] { "dbname", "removedir" });
            dBName = sDict["dbname"].ToString();
            dBDir = sDict["removedir"].ToString();

            try
            {
                if (DatabaseExists())
                {
                    DetachDatabase();
                }

                try
                {
                    RemoveDirectory();
                }
                catch (Exception exc)
                {
                    // The outer catch wraps this exception a second time, so the final message
                    // holds the inner message and stack trace followed by the outer stack trace.
                    throw new InstallException(exc.Message + exc.StackTrace, exc);
                }
            }
            catch (Exception exc)
            {
                throw new InstallException(exc.Message + exc.StackTrace, exc);
            }
        }

        #region Methods

        /// <summary>
        /// Checks the names in order and throws on the first one missing from sd.
        /// </summary>
        private void ValidateParameters(StringDictionary sd, params string[] names)
        {
            foreach (String name in names)
            {
                if (!sd.ContainsKey(name))
                {
                    throw new InstallException(string.Format("{0} parameter missing", name));
                }
            }
        }

        private void RemoveDirectory()
        {

            // Runs after the detach in Uninstall; the recursive delete also removes the data and
            // log files inside the folder.
            if (dBDir != "" && Directory.Exists(dBDir))
            {
                Directory.Delete(dBDir, true);
            }
        }

        private void GrantUsers()
        {
            try
            {
                // The script is sent as one batch, so it cannot contain GO separators. Any failure
                // here fails the install.
                StreamReader f = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("TalraRen.Database.Installer.GrantUsers.sql"), Encoding.UTF8);
                string createString = f.ReadToEnd();
                f.Close();

                // The finally closes the connection even when the script fails, and the outer
                // catch then turns that failure into an InstallException.
                SqlConnection conn = new SqlConnection(talrarenConnection);
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                conn.Open();
                try
                {
                    cmd.CommandText = createString;
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    conn.Close();
                }

            }
            catch (Exception exc)
            {
                throw new InstallException(exc.Message, exc);
            }
        }

        private bool DatabaseExists()
        {
            object result = null;
            StringBuilder sbSql = new StringBuilder();
            // db_id gives NULL for an unknown name, which ExecuteScalar returns as DBNull and this
            // method maps to false; an existing database yields its numeric id, so the method
            // returns true.
            sbSql.Append("select db_id(@name)");

            SqlConnection conn = new SqlConnection(masterConnection);
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = sbSql.ToString();
            cmd.Parameters.AddWithValue("@name", (object)dBName ?? DBNull.Value);
            cmd.Connection = conn;
            conn.Open();
            try
            {
                result = cmd.ExecuteScalar();
            }
            finally
            {
                conn.Close();
            }
            if (result == null || result is DBNull)
            {
                return false;
            }
            return true;
        }

        public void AttachDatabase()
        {

            // CREATE DATABASE does not accept parameters for names or file paths, so brackets and
            // quotes are doubled instead: a]b becomes [a]]b], and O'Neil.mdf becomes
            // N'O''Neil.mdf'.
            string sql = "CREATE DATABASE [" + dBName.Replace("]", "]]") + "] ON ( FILENAME = N'" + dBMDF.Replace("'", "''") + "' ), " +
                "( FILENAME = N'" + dBLDF.Replace("'", "''") + "' ) FOR ATTACH";

            SqlCommand cmd = new SqlCommand(sql, new SqlConnection(masterConnection));
            // Timeout in seconds (600 is ten minutes).
            cmd.CommandTimeout = 600;

            // Ensure the connection is open
            if (cmd.Connection.State != System.Data.ConnectionState.Open)
                cmd.Connection.Open();

            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // The message includes the generated SQL, so the user can see the exact name and
                // paths that were tried.
                MessageBox.Show("Error when attaching database.\n" + ex.Message + "\n" + sql);
                throw new InstallException(ex.Message, ex);
            }
            finally
            {
                cmd.Connection.Close();
            }
        }

        public void DetachDatabase()
        {
            StringBuilder sb = new StringBuilder();

            // Kills every session on the named database through dynamic KILL, because sp_detach_db
            // cannot detach a database that is in use; this command's own connection is on master,
            // so it is not in the cursor.
            sb.Append(@"
DECLARE @spid varchar(10)
DECLARE LoginCursor CURSOR READ_ONLY FOR
SELECT pr.spid FROM master..sysprocesses pr, master..sysdatabases db WHERE pr.dbid = db.dbid AND db.name = @name

OPEN LoginCursor

FETCH NEXT FROM LoginCursor INTO @spid

WHILE @@FETCH_STATUS = 0
BEGIN
		EXEC('KILL ' + @spid)
		FETCH NEXT FROM LoginCursor INTO @spid
END

CLOSE LoginCursor
DEALLOCATE LoginCursor
");
            

            SqlCommand cmd = new SqlCommand(sb.ToString(), new SqlConnection(masterConnection));
            cmd.Parameters.AddWithValue("@name", (object)dBName ?? DBNull.Value);
            cmd.CommandTimeout = 600;
            // Ensure the connection is open
            if (cmd.Connection.State != System.Data.ConnectionState.Open)
                cmd.Connection.Open();
            try
            {
                cmd.ExecuteNonQuery();
                // Reuses the same command and @name parameter; it runs only after the kill loop
                // has finished without error.
                cmd.CommandText = "EXEC sp_detach_db  @dbname = @name";
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error when detaching database.\n" + ex.Message);
                throw new InstallException(ex.Message, ex);
            }
            finally
            {
                cmd.Connection.Close();
            }
        }
       

        #endregion
    }
}

/*
 * Adds a protected-database step to the SQL Server connection extension of Reporting Services. The
 * extension instance is found by reflection and held in w, and nearly every member forwards to it.
 * Setting ConnectionString removes the extra keys "bdb" and "bpwd" and remembers the original
 * catalog. Open then switches to the bdb database, opens symmetric key dbdx with the bpwd
 * password, and switches back, so ConnectionString must be set before Open. If the constructor
 * found no instance, w stays null and each forwarding member throws NullReferenceException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;


namespace Valretra.ReportingServices.BDataExtension
{
    public class BConnection : Microsoft.ReportingServices.DataProcessing.IDbConnectionExtension
    {

        /// <summary>
        /// Inner connection that receives the stripped connection string and runs every command
        /// this class issues.
        /// </summary>
        Microsoft.ReportingServices.DataProcessing.IDbConnectionExtension w;

        /// <summary>
        /// Converts Location to a Uri and unescapes its path so that escaped characters such as
        /// "%20" become spaces again before the folder is taken.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                string location = System.Reflection.Assembly.GetExecutingAssembly().Location;
                Uri uri = new Uri(location);
                string path = System.Uri.UnescapeDataString(uri.AbsolutePath);
                return System.IO.Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// Scans the assemblies already loaded in the AppDomain and stops at the first one whose
        /// CreateInstance returns an object. CreateInstance returns null when the type is absent,
        /// so the search moves on. Only EntryPointNotFoundException is caught; other exceptions
        /// leave the constructor.
        /// </summary>
        public BConnection()
        {
            try
            {
                // find the internal class SqlConnectionWrapper in the loaded assemblies and create the type

                foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {

                    // The trailing comma limits the match to that exact simple name, because a
                    // full name continues with ", Version=…", so longer names sharing the prefix
                    // are skipped.
                    if (asm.FullName.Contains("Microsoft.ReportingServices.DataExtensions,"))
                    {
                        w = (Microsoft.ReportingServices.DataProcessing.IDbConnectionExtension)asm.CreateInstance("Microsoft.ReportingServices.DataExtensions.SqlConnectionWrapper");
                        if (w != null)
                        {
                            break;
                        }
                    }
                }
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        /// <summary>
        /// Empty means the matching step in Open is skipped; the setter only overwrites these when
        /// its key is present.
        /// </summary>
        private string m_bpwd = "";
        private string m_bdb = "";
        private string m_origdb = "";

        /// <summary>
        /// The inner connection is opened first, because every later step sends commands over it.
        /// </summary>
        void Microsoft.ReportingServices.DataProcessing.IDbConnection.Open()
        {
            w.Open();

            Microsoft.ReportingServices.DataProcessing.IDbCommand c;
            Microsoft.ReportingServices.DataProcessing.IDataReader r = null;

            if (m_bdb != "")
            {
                // move to the protected database
                c = w.CreateCommand();
                // Doubling "]" keeps the name inside the brackets, e.g. "a]b" becomes "use
                // [a]]b]".
                c.CommandText = "use [" + m_bdb.Replace("]", "]]") + "]";
                c.CommandType = Microsoft.ReportingServices.DataProcessing.CommandType.Text;
                // A failed switch is swallowed, so the key open below still runs, in whatever
                // database is current.
                try
                {
                    r = c.ExecuteReader(Microsoft.ReportingServices.DataProcessing.CommandBehavior.SingleResult);
                }
                catch (System.SystemException)
                {
                }
                if (r != null)
                {
                    r.Dispose();
                    // Reset so the null check after the key step cannot dispose this reader a
                    // second time.
                    r = null;
                }
                c.Dispose();
            }

            // open the decryption key dbdx with the password

            if (m_bpwd != "")
            {
                c = w.CreateCommand();
                // Doubling quotes keeps the password inside the literal, e.g. O'x becomes 'O''x'.
                c.CommandText = "open symmetric key dbdx decryption by password='" + m_bpwd.Replace("'", "''") + "'";
                c.CommandType = Microsoft.ReportingServices.DataProcessing.CommandType.Text;
                try
                {
                    r = c.ExecuteReader(Microsoft.ReportingServices.DataProcessing.CommandBehavior.SingleResult);
                }
                catch (System.SystemException)
                {
                }
                if (r != null)
                {
                    r.Dispose();
                }
                c.Dispose();
            }

            // In SQL Server an opened symmetric key stays open for the session, so the return
            // switch leaves dbdx usable by later queries.
            if (m_bdb != "")
            {
                // move back to regular database
                c = w.CreateCommand();
                // Without an Initial Catalog or Database in the connection string, m_origdb is empty
                // and this runs "use []". Unlike the earlier steps, a failure here is not caught and
                // propagates out of Open.
                c.CommandText = "use [" + m_origdb.Replace("]", "]]") + "]";
                c.CommandType = Microsoft.ReportingServices.DataProcessing.CommandType.Text;
                try
                {
                    r = c.ExecuteReader(Microsoft.ReportingServices.DataProcessing.CommandBehavior.SingleResult);
                    r.Dispose();
                }
                finally
                {
                    // The command is disposed even when the switch back throws.
                    c.Dispose();
                }
            }

        }

        string Microsoft.ReportingServices.DataProcessing.IDbConnection.ConnectionString
        {

            // Returns the inner string, which no longer contains bdb or bpwd.
            get { return w.ConnectionString; }

            set
            {
                // DbConnectionStringBuilder parses the pairs and compares keys without regard to
                // case. For "Data Source=s;Initial Catalog=App;bdb=Vault;bpwd=p", the fields
                // become Vault, p and App, and the inner connection receives only Data Source and
                // Initial Catalog.
                System.Data.Common.DbConnectionStringBuilder B = new System.Data.Common.DbConnectionStringBuilder();

                B.ConnectionString = value;

                if (B.ContainsKey("bdb"))
                {
                    m_bdb = B["bdb"].ToString();
                    B.Remove("bdb");
                }
                if (B.ContainsKey("bpwd"))
                {
                    m_bpwd = B["bpwd"].ToString();
                    B.Remove("bpwd");
                }

                // Initial Catalog wins when both it and Database are present.
                if (B.ContainsKey("Initial Catalog"))
                {
                    m_origdb = B["Initial Catalog"].ToString();
                }
                else if (B.ContainsKey("Database"))
                {
                    m_origdb = B["Database"].ToString();
                }

                w.ConnectionString = B.ConnectionString;
            }

        }

        void Microsoft.ReportingServices.DataProcessing.IDbConnection.Close()
        {
            w.Close();
        }


        /// <summary>
        /// Commands run on the inner connection, in the database Open left current.
        /// </summary>
        Microsoft.ReportingServices.DataProcessing.IDbCommand Microsoft.ReportingServices.DataProcessing.IDbConnection.CreateCommand()
        {
            return w.CreateCommand();
        }

        Microsoft.ReportingServices.DataProcessing.IDbTransaction Microsoft.ReportingServices.DataProcessing.IDbConnection.BeginTransaction()
        {
            return w.BeginTransaction();
        }


        int Microsoft.ReportingServices.DataProcessing.IDbConnection.ConnectionTimeout
        {
            get { return w.ConnectionTimeout; }
        }

        string Microsoft.ReportingServices.DataProcessing.IDbConnectionExtension.Impersonate
        {
            set { w.Impersonate = value; }
        }

        string Microsoft.ReportingServices.DataProcessing.IDbConnectionExtension.UserName
        {
            set { w.UserName = value; }
        }

        string Microsoft.ReportingServices.DataProcessing.IDbConnectionExtension.Password
        {
            set { w.Password = value; }
        }

        bool Microsoft.ReportingServices.DataProcessing.IDbConnectionExtension.IntegratedSecurity
        {
            get { return w.IntegratedSecurity; }
            set { w.IntegratedSecurity = value; }
        }

        string Microsoft.ReportingServices.Interfaces.IExtension.LocalizedName
        {
            // A constant display name that does not depend on the inner extension.
            get { return "Connection to Protected Database"; }
        }

        void IDisposable.Dispose()
        {
            w.Dispose();
        }

        /// <summary>
        /// Configuration is passed unchanged to the inner extension.
        /// </summary>
        void Microsoft.ReportingServices.Interfaces.IExtension.SetConfiguration(string conf)
        {
            w.SetConfiguration(conf);
        }
    }
}

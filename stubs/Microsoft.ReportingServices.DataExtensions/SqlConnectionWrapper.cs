// Plain stand-in for the report server's SQL Server connection and the SQL Server behind it, neither of
// which runs here: it keeps what it is handed and records, in order, each statement that it runs.
using System;
using System.Collections.Generic;
using Microsoft.ReportingServices.DataProcessing;


namespace Microsoft.ReportingServices.DataExtensions
{
    /// <summary>
    /// Open only sets IsOpen and ExecuteReader only records its text and returns an empty reader,
    /// while the report server's SQL Server connection and commands reach a real server.
    /// </summary>
    public class SqlConnectionWrapper : IDbConnectionExtension
    {
        public List<string> Statements = new List<string>();

        public bool IsOpen { get; private set; }

        public string Configuration { get; private set; }

        public string ConnectionString { get; set; }

        public string Impersonate { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public bool IntegratedSecurity { get; set; }

        public string LocalizedName
        {
            get { return "SQL Server"; }
        }

        public int ConnectionTimeout
        {
            get
            {
                System.Data.Common.DbConnectionStringBuilder B = new System.Data.Common.DbConnectionStringBuilder();
                B.ConnectionString = ConnectionString;
                object timeout;
                return B.TryGetValue("Connect Timeout", out timeout) ? Convert.ToInt32(timeout) : 15;
            }
        }

        public void SetConfiguration(string configuration)
        {
            Configuration = configuration;
        }

        public void Open()
        {
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        public void Dispose()
        {
            Close();
        }

        public IDbCommand CreateCommand()
        {
            return new SqlCommandWrapper(this);
        }

        public IDbTransaction BeginTransaction()
        {
            Statements.Add("begin transaction");
            return new SqlTransactionWrapper();
        }
    }

    public class SqlCommandWrapper : IDbCommand
    {
        public SqlCommandWrapper(SqlConnectionWrapper connection)
        {
            Connection = connection;
        }

        public SqlConnectionWrapper Connection { get; private set; }

        public string CommandText { get; set; }

        public CommandType CommandType { get; set; }

        public IDataReader ExecuteReader(CommandBehavior behavior)
        {
            if (!Connection.IsOpen)
            {
                throw new InvalidOperationException("The connection is not open.");
            }
            // SQL Server refuses an empty database name.
            if (CommandText.Trim() == "use []")
            {
                throw new System.Data.DataException("The statement '" + CommandText + "' names no database.");
            }
            Connection.Statements.Add(CommandText);
            return new SqlDataReaderWrapper();
        }

        public void Dispose()
        {
        }
    }

    public class SqlDataReaderWrapper : IDataReader
    {
        public void Dispose()
        {
        }
    }

    public class SqlTransactionWrapper : IDbTransaction
    {
        public void Dispose()
        {
        }
    }
}

// Plain stand-in for the report server's interfaces assembly, which no registry serves: only the
// members that the extension implements or calls.
using System;


namespace Microsoft.ReportingServices.Interfaces
{
    public interface IExtension
    {
        string LocalizedName { get; }

        void SetConfiguration(string configuration);
    }
}

namespace Microsoft.ReportingServices.DataProcessing
{
    /// <summary>
    /// Both enums hold a single member here, while the real CommandType also has StoredProcedure
    /// and TableDirect.
    /// </summary>
    public enum CommandType
    {
        Text
    }

    public enum CommandBehavior
    {
        SingleResult
    }

    public interface IDbConnection : IDisposable, Microsoft.ReportingServices.Interfaces.IExtension
    {
        string ConnectionString { get; set; }

        int ConnectionTimeout { get; }

        void Open();

        void Close();

        IDbCommand CreateCommand();

        IDbTransaction BeginTransaction();
    }

    public interface IDbConnectionExtension : IDbConnection
    {
        string Impersonate { set; }

        string UserName { set; }

        string Password { set; }

        bool IntegratedSecurity { get; set; }
    }

    public interface IDbCommand : IDisposable
    {
        string CommandText { get; set; }

        CommandType CommandType { get; set; }

        IDataReader ExecuteReader(CommandBehavior behavior);
    }

    public interface IDataReader : IDisposable
    {
    }

    public interface IDbTransaction : IDisposable
    {
    }
}

/*
 * Tests for the BConnection extension, each built by reflection over the stub SQL Server
 * connection, which the tests reach again through a command that BConnection creates. They read
 * the stub's recorded Statements, its fields and its open flag to check how BConnection strips its
 * own keys from the connection string, what it runs on Open, and what it passes straight through.
 * Every test builds its own pair, so no state is shared between them.
 */
using System;
using Microsoft.ReportingServices.DataExtensions;
using Microsoft.ReportingServices.DataProcessing;
using Xunit;


namespace Valretra.ReportingServices.BDataExtension.Tests
{
    public class BConnectionTests
    {
        // Creates the extension as the report server does, once the server's SQL Server connection is
        // loaded, and hands back the wrapped connection too.
        static IDbConnectionExtension Create(string connectionString, out SqlConnectionWrapper sql)
        {
            System.Reflection.Assembly.Load("Microsoft.ReportingServices.DataExtensions");
            // Passing true makes a missing type or assembly throw here, instead of giving null and
            // failing later at the cast.
            IDbConnectionExtension c = (IDbConnectionExtension)Activator.CreateInstance(Type.GetType("Valretra.ReportingServices.BDataExtension.BConnection, Valretra.ReportingServices.BDataExtension", true));
            c.ConnectionString = connectionString;
            // The cast holds only while BConnection's CreateCommand hands back the stub's own
            // command, so the wrapped connection is reachable through it.
            sql = ((SqlCommandWrapper)c.CreateCommand()).Connection;
            return c;
        }

        [Fact]
        public void LoadsAndWrapsTheServersConnection()
        {
            SqlConnectionWrapper sql;
            IDbConnectionExtension c = Create("", out sql);
            c.SetConfiguration("<Configuration/>");
            Assert.Equal("Connection to Protected Database", c.LocalizedName);
            Assert.Equal("<Configuration/>", sql.Configuration);
        }

        [Fact]
        public void TakesItsKeysOutOfTheConnectionString()
        {
            SqlConnectionWrapper sql;
            IDbConnectionExtension c = Create("Data Source=db1;Initial Catalog=Sales;bdb=Vault;bpwd=secret", out sql);
            // Only the bdb and bpwd pairs go. The other keys come back lowercased, and their
            // values keep their case.
            Assert.Equal("data source=db1;initial catalog=Sales", sql.ConnectionString);
            Assert.Equal(sql.ConnectionString, c.ConnectionString);
        }

        [Fact]
        public void OpensTheKeyWithDoubledBracketsAndQuotes()
        {
            SqlConnectionWrapper sql;
            IDbConnectionExtension c = Create("Initial Catalog=Sales]1;bdb=Vault]1;bpwd=a'b", out sql);
            c.Open();
            // Each name goes inside brackets with every ] doubled, and the password goes inside
            // single quotes with every quote doubled. So Vault]1 becomes [Vault]]1] and a'b
            // becomes 'a''b'. The key opens in the bdb database, and only then does the connection
            // move back to the catalog.
            Assert.Equal(new[] { "use [Vault]]1]", "open symmetric key dbdx decryption by password='a''b'", "use [Sales]]1]" }, sql.Statements);
        }

        [Theory]
        [InlineData("Initial Catalog=Sales;bpwd=secret", "open symmetric key dbdx decryption by password='secret'")]
        [InlineData("Initial Catalog=Sales;bdb=Vault", "use [Vault]|use [Sales]")]
        [InlineData("Database=Sales;bdb=Vault", "use [Vault]|use [Sales]")]
        public void LeavesOutTheStepWhoseKeyIsAbsent(string connectionString, string statements)
        {
            SqlConnectionWrapper sql;
            IDbConnectionExtension c = Create(connectionString, out sql);
            c.Open();
            Assert.Equal(statements, string.Join("|", sql.Statements));
        }

        [Fact]
        public void AFailedMoveBackLeavesOpen()
        {
            SqlConnectionWrapper sql;
            // With no catalog, the move back becomes "use []". The stub rejects it with a
            // DataException, which is a SystemException, and the message quotes the statement.
            IDbConnectionExtension c = Create("bdb=Vault;bpwd=secret", out sql);
            Exception e = Assert.ThrowsAny<SystemException>(() => c.Open());
            Assert.Contains("use []", e.Message);
        }

        [Fact]
        public void RunsTheReportOnTheWrappedConnection()
        {
            SqlConnectionWrapper sql;
            IDbConnectionExtension c = Create("Initial Catalog=Sales", out sql);
            c.Open();
            IDbCommand q = c.CreateCommand();
            q.CommandText = "select * from Orders";
            q.ExecuteReader(CommandBehavior.SingleResult).Dispose();
            c.BeginTransaction();
            // The connection string has no bdb or bpwd, so Open records nothing, and the list
            // holds only what the report itself ran.
            Assert.Equal(new[] { "select * from Orders", "begin transaction" }, sql.Statements);
            c.Close();
            Assert.False(sql.IsOpen);
            c.Open();
            c.Dispose();
            // Dispose closes the wrapped connection just as Close does.
            Assert.False(sql.IsOpen);
        }

        [Fact]
        public void HandsOnTheCredentials()
        {
            SqlConnectionWrapper sql;
            IDbConnectionExtension c = Create("", out sql);
            c.Impersonate = "DOMAIN\\reports";
            c.UserName = "reader";
            c.Password = "pw";
            c.IntegratedSecurity = true;
            // Each credential reaches the stub unchanged, and IntegratedSecurity can also be read
            // back through the extension.
            Assert.Equal(new[] { "DOMAIN\\reports", "reader", "pw" }, new[] { sql.Impersonate, sql.UserName, sql.Password });
            Assert.True(sql.IntegratedSecurity);
            Assert.True(c.IntegratedSecurity);
        }

        [Fact]
        public void ConnectionTimeoutIsTheWrappedConnections()
        {
            SqlConnectionWrapper sql;
            // The stub reads Connect Timeout from its own string, so 30 shows that the value is
            // neither lost nor replaced by the default of 15.
            Assert.Equal(30, Create("Data Source=db1;Connect Timeout=30", out sql).ConnectionTimeout);
        }

        [Fact]
        public void AssemblyDirectoryIsTheFolderOfTheExtension()
        {
            Assert.Equal(System.IO.Path.GetDirectoryName(typeof(BConnection).Assembly.Location), BConnection.AssemblyDirectory);
        }
    }
}

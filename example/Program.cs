using System;


namespace Valretra.ReportingServices.BDataExtension.Example
{
    // Does the report server's part: creates the extension from its configured type name, opens it with the
    // connection string (first argument) and runs the report's query (second argument).
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                // the report server has its SQL Server connection loaded before it creates the extension
                System.Reflection.Assembly.Load("Microsoft.ReportingServices.DataExtensions");
                Microsoft.ReportingServices.DataProcessing.IDbConnectionExtension c = (Microsoft.ReportingServices.DataProcessing.IDbConnectionExtension)Activator.CreateInstance(Type.GetType("Valretra.ReportingServices.BDataExtension.BConnection, Valretra.ReportingServices.BDataExtension", true));
                c.SetConfiguration("");
                c.ConnectionString = args[0];
                c.Open();
                Microsoft.ReportingServices.DataExtensions.SqlCommandWrapper q = (Microsoft.ReportingServices.DataExtensions.SqlCommandWrapper)c.CreateCommand();
                q.CommandText = args[1];
                q.CommandType = Microsoft.ReportingServices.DataProcessing.CommandType.Text;
                q.ExecuteReader(Microsoft.ReportingServices.DataProcessing.CommandBehavior.SingleResult).Dispose();
                q.Dispose();
                c.Close();
                c.Dispose();
                foreach (string statement in q.Connection.Statements)
                {
                    Console.WriteLine(statement);
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}

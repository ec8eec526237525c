using System;
using Xunit;


namespace Valretra.ReportingServices.BDataExtension.Tests
{
    public class BConnectionTests
    {
        [Fact]
        public void AssemblyDirectoryIsTheFolderOfTheExtension()
        {
            Assert.Equal(System.IO.Path.GetDirectoryName(typeof(BConnection).Assembly.Location), BConnection.AssemblyDirectory);
        }
    }
}

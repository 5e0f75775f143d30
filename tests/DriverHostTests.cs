using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using DriverWrapperContracts;
using Print3d;
using Xunit;

namespace DriverHost.Tests
{
    public class DriverHostTests
    {
        [Fact]
        public void StartsReadyAndStopsWithExitCodeZero()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            using (var session = new Session("log=Console,TextFile", "logPath=" + Path.Combine(folder, "host.log")))
            {
                session.Controller.Stop();
                Assert.Equal("main returned 0", session.MainEnd());
            }
            Assert.Contains("Ready to host.", File.ReadAllText(Path.Combine(folder, "host.log")));
            Directory.Delete(folder, true);

            var error = Assert.Throws<InvalidOperationException>(() => Program.Main(new[] { "hostId=1" }));
            Assert.Equal("Invalid startup arguments.", error.Message);
        }
    }
}

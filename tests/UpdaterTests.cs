using System.Diagnostics;
using System.IO;
using Xunit;
using zentavik;

namespace ZentavikTests
{
    public class UpdaterTests
    {
        [Fact]
        public void ServiceStartReturnsTwoWhenTheStatusCannotBeRead()
        {
            Assert.Equal(2, ZentavikUpdater.Instance.serviceStart("ZentavikUpdateService"));
        }

        [Fact]
        public void MonitorPathIsTheFolderOfTheRunningMonitor()
        {
            int run;
            Assert.Null(ZentavikUpdater.getPathMonitorProcesses(out run));
            Assert.Equal(1, run);

            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            File.Copy("/bin/sleep", folder + "zentavikMonitor.exe");
            var monitor = Process.Start(folder + "zentavikMonitor.exe", "30");
            try
            {
                Assert.Equal(folder, ZentavikUpdater.getPathMonitorProcesses(out run));
                Assert.Equal(3, run);
            }
            finally
            {
                monitor.Kill();
            }
        }
    }
}

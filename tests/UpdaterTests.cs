using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;
using zentavik;

namespace ZentavikTests
{
    public class UpdaterTests
    {
        [Fact]
        public void MonitorPathIsTheFolderOfTheRunningMonitor()
        {
            int run;
            // With no monitor running the path is null and the run code is 1.
            Assert.Null(ZentavikUpdater.getPathMonitorProcesses(out run));
            Assert.Equal(1, run);

            // The expected path ends in a separator, as the returned monitor folder does.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            // The lookup goes by executable name, so any long-running program copied under the
            // monitor's name is found.
            File.Copy("/bin/sleep", folder + "zentavikMonitor.exe");
            var monitor = Process.Start(folder + "zentavikMonitor.exe", "30");
            try
            {
                Assert.Equal(folder, ZentavikUpdater.getPathMonitorProcesses(out run));
                // A running monitor gives run code 3.
                Assert.Equal(3, run);
            }
            finally
            {
                // The process would otherwise run on for its 30 seconds.
                monitor.Kill();
            }
        }

        [Fact]
        public void ServiceControlReportsNoServiceWithoutAServiceManager()
        {
            var updater = ZentavikUpdater.Instance;
            Assert.False(updater.isServiceInstalled("ZentavikUpdateService"));
            Assert.False(updater.isServiceRunning("ZentavikUpdateService"));
            Assert.Null(ZentavikUpdater.getPathOfService("ZentavikUpdateService"));
            Assert.False(updater.serviceStop("ZentavikUpdateService"));
            // With no service manager, serviceStart returns 2 while the other calls report false
            // or null.
            Assert.Equal(2, updater.serviceStart("ZentavikUpdateService"));
        }

        [Fact]
        public void UpdatePackageIsInstalledOnlyWithTheFixedChecksum()
        {
            string package = ZentavikUpdater.Instance.getZentavikUpdaterPath();
            Assert.True(ZentavikUpdater.Instance.checkUpdateUpdater());
            File.WriteAllText(package, "not the package");
            try
            {
                // A package with the wrong checksum is rejected but left on disk.
                Assert.False(ZentavikUpdater.Instance.checkUpdateUpdater());
                Assert.True(File.Exists(package));
            }
            finally
            {
                File.Delete(package);
            }
        }

        [Fact]
        public void RenewDriverInstallsNxOrTheFirstFreeName()
        {
            string drivers = Windir.Create();
            // A foreign nx.sys takes the default name, so renewDriver installs nx064 and records
            // that name.
            File.WriteAllText(Path.Combine(drivers, "nx.sys"), "foreign");
            try
            {
                Assert.True(ZentavikUpdater.Instance.renewDriver());
                Assert.True(File.Exists(Path.Combine(drivers, "nx064.sys")));
                Assert.Equal("nx064", ZentavikProperties.Instance.getDriverName());

                // A new drivers folder without nx.sys lets the default name be used again.
                drivers = Windir.Create();
                Assert.True(ZentavikUpdater.Instance.renewDriver());
                Assert.True(File.Exists(Path.Combine(drivers, "nx.sys")));
                Assert.Equal("nx", ZentavikProperties.Instance.getDriverName());
            }
            finally
            {
                // The driver name is kept on the shared properties instance, so it is reset to nx
                // for other tests.
                ZentavikProperties.Instance.setDriverName("nx");
            }
        }

        [Fact]
        public void DriverUpdateIsNeededUnlessTheSameVersionIsInstalled()
        {
            string drivers = Windir.Create();
            Assert.True(ZentavikUpdater.Instance.checkUpdateDriver());
            File.Copy(ZentavikUpdater.Instance.getZentavikDriverPath(), Path.Combine(drivers, "nx.sys"));
            // A copy of the shipped driver counts as the same version, so no update is needed.
            Assert.False(ZentavikUpdater.Instance.checkUpdateDriver());
        }

        [Fact]
        public void ReestablishDriverCopiesOnlyWhereNoFileStands()
        {
            string drivers = Windir.Create();
            Assert.True(ZentavikUpdater.Instance.reestablishDriver());
            Assert.True(File.Exists(Path.Combine(drivers, "nx.sys")));
            // Once nx.sys exists, no second copy is made.
            Assert.False(ZentavikUpdater.Instance.reestablishDriver());
        }

        [Fact]
        public void CleaningLeavesFilesItDoesNotRecognize()
        {
            string drivers = Windir.Create();
            // A file identical to the shipped driver, under a name other than nx.sys, still stays
            // in place.
            File.Copy(ZentavikUpdater.Instance.getZentavikDriverPath(), Path.Combine(drivers, "nx064.sys"));
            ZentavikUpdater.Instance.cleaningUnusedDrivers();
            Assert.True(File.Exists(Path.Combine(drivers, "nx064.sys")));
        }

        [Fact]
        public void AppInfoReportsTheInstalledDriverAndNoUpdaterOrMonitor()
        {
            string driver = Path.Combine(Windir.Create(), "nx.sys");
            File.Copy(ZentavikUpdater.Instance.getZentavikDriverPath(), driver);
            // appInfo is filled only by this call.
            ZentavikProperties.Instance.getAppInfo();
            var info = ZentavikProperties.Instance.appInfo;
            Assert.Equal("True", info["exists"]);
            Assert.Equal("1.0.0.0", info["v"]);
            using (var sha1 = SHA1.Create())
            {
                // The hash is upper-case hex, two characters per byte, so 40 characters for SHA-1.
                Assert.Equal(string.Concat(sha1.ComputeHash(File.ReadAllBytes(driver)).Select(b => b.ToString("X2"))), info["sha"]);
            }
            // Absent components are reported as "0".
            Assert.Equal("0", info["updater"]);
            Assert.Equal("0", info["monitorPath"]);
        }
    }
}

using System;
using System.IO;
using Xunit;
using zentavik;

namespace ZentavikTests
{
    static class Windir
    {
        /// <summary>
        /// Points %windir% at a new folder with Sysnative\drivers and places the bundled driver
        /// (a copy of zentavik.exe, which has a version resource) next to the program. Returns the
        /// drivers folder.
        /// </summary>
        public static string Create()
        {
            string windir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string drivers = Path.Combine(windir, "Sysnative", "drivers");
            Directory.CreateDirectory(drivers);
            Environment.SetEnvironmentVariable("windir", windir);
            File.Copy(typeof(ZentavikUpdater).Assembly.Location, ZentavikUpdater.Instance.getZentavikDriverPath(), true);
            return drivers;
        }
    }

    class StartedService : zentavik.zentavik
    {
        public void Start()
        {
            OnStart(new string[0]);
        }
    }

    public class ServiceTests
    {
        [Fact]
        public void OnStartInstallsTheDriverAndOpensTheCache()
        {
            string drivers = Windir.Create();
            new StartedService().Start();
            Assert.True(File.Exists(Path.Combine(drivers, "nx.sys")));
            ZentavikCache.Instance.setItem("http://start.test/", "start.test", "cat1", 2000000000);
            Assert.Equal("cat1", ZentavikCache.Instance.getItem("http://start.test/", DateTime.Now));
        }
    }
}

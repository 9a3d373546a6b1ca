namespace zentavik
{
    /// <summary>
    /// The Windows service that Program.Main runs. OnStart brings the updater, the driver files,
    /// the environment report and the cache up to date.
    /// </summary>
    public class zentavik : System.ServiceProcess.ServiceBase
    {
        public zentavik()
        {
            this.ServiceName = "zentavik";
        }

        protected override void OnStart(string[] args)
        {
            ZentavikLogger.appINFO.Info("zentavik OnStart");
            ZentavikUpdater.Instance.checkUpdateUpdater();
            if (ZentavikUpdater.Instance.checkUpdateDriver())
            {
                ZentavikUpdater.Instance.renewDriver();
            }
            ZentavikUpdater.Instance.cleaningUnusedDrivers();
            ZentavikProperties.Instance.getAppInfo();
            ZentavikCache.Instance.clearCacheDB();
        }
    }
}

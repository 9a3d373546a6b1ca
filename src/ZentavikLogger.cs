namespace zentavik
{
    /// <summary>
    /// The service's log, configured from the log4net section of App.config.
    /// </summary>
    public static class ZentavikLogger
    {
        public static readonly log4net.ILog appINFO = Configure();

        private static log4net.ILog Configure()
        {
            log4net.Config.XmlConfigurator.Configure();
            return log4net.LogManager.GetLogger("zentavik");
        }
    }
}

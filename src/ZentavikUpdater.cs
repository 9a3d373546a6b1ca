/*
 * Maintains two things that ship beside the executing assembly: the ZentavikUpdateService program
 * and a filter driver. checkUpdateUpdater verifies update.data against a fixed SHA-1 and extracts
 * it. It then stops the service, moves its files to backUp, copies the new ones in and restarts
 * it, calling reestablishUpdater when the start throws. For the driver, checkUpdateDriver compares
 * file versions, and renewDriver with setupDriver copies the bundled .sys into the system drivers
 * folder under a free name. cleaningUnusedDrivers removes copies not in use, judging ownership
 * through isZentavikDriverByPath by SHA-1 and version.
 */
using System.Linq;

namespace zentavik
{
   
    /// <summary>
    /// Singleton that checks and installs update packages for ZentavikUpdateService, restores its
    /// backup when startup fails, and installs, versions and removes copies of the filter driver
    /// kept in the system drivers folder.
    /// </summary>
    public class ZentavikUpdater
    {
        /// <summary>
        /// Created by Instance on first access. The constructor is private, so Instance is the only
        /// way to obtain the object.
        /// </summary>
        private static ZentavikUpdater instance;
        private ZentavikUpdater()
        {
        }

        public static ZentavikUpdater Instance
        {

            get
            {
                if (instance == null)
                    instance = new ZentavikUpdater();
                return instance;
            }

        }

        /// <summary>
        /// The bundled driver sits beside the executing assembly. Its name joins l, the OS version,
        /// the bitness from ZentavikProperties and nx.sys, so each OS and bitness picks its own
        /// file.
        /// </summary>
        public string getZentavikDriverPath()
        {
            string path = System.IO.Path.GetDirectoryName(
                System.Reflection.Assembly.GetExecutingAssembly().Location);
            return path + System.IO.Path.DirectorySeparatorChar + "l" +
                   ZentavikProperties.Instance.getOsVersion() + ZentavikProperties.Instance.getOsBits() + "nx.sys";
        }

        /// <summary>
        /// checkUpdateUpdater looks for the package here and deletes it after installing.
        /// </summary>
        public string getZentavikUpdaterPath()
        {
            string path = System.IO.Path.GetDirectoryName(
                System.Reflection.Assembly.GetExecutingAssembly().Location);
            return path + System.IO.Path.DirectorySeparatorChar + "update.data";
        }


        /// <summary>
        /// Installs update.data into ZentavikUpdateService's folder. Returns true when there is no
        /// package at all or when the files were swapped. Returns false when the hash does not
        /// match, the package cannot be extracted or the service is not installed or does not stop.
        /// </summary>
        public bool checkUpdateUpdater()
        {
            ZentavikLogger.appINFO.Debug(
                this.GetType().Name + " checkUpdateUpdater start");
            string path = getZentavikUpdaterPath();
            ZentavikLogger.appINFO.Debug(
                this.GetType().Name + " update file - " + path);
            if (System.IO.File.Exists(path))
            {
                ZentavikLogger.appINFO.Debug(
                    this.GetType().Name + " find update data");
                // The package's uppercase SHA-1 must equal this fixed value. Any other package is
                // rejected without touching the service.
                string checkSum = "AFAD53CEF25A0CCFE1A3EDD16BDB16697184660F";
                // WMI supplies the service's PathName. The code treats it as the executable's path
                // and later keeps only its folder.
                string servicePath = getPathOfService("ZentavikUpdateService");
                ZentavikLogger.appINFO.Debug(
                    this.GetType().Name + " service path " + servicePath);

                bool checkSumValid = false;

                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open))
                using (var bs = new System.IO.BufferedStream(fs))
                using (var sha1 = new System.Security.Cryptography.SHA1Managed())
                {
                    // X2 gives uppercase hex, which lets the digest be compared with checkSum by
                    // plain string equality.
                    byte[] hash = sha1.ComputeHash(bs);
                    System.Text.StringBuilder formatted = new System.Text.StringBuilder(2 * hash.Length);
                    foreach (byte b in hash)
                    {
                        formatted.AppendFormat("{0:X2}", b);
                    }
                    ZentavikLogger.appINFO.Debug(
                        this.GetType().Name + " - Check Sum " + formatted.ToString());
                    if (checkSum == formatted.ToString())
                    {
                        ZentavikLogger.appINFO.Debug(
                            this.GetType().Name + " - Valid " + formatted.ToString());
                        checkSumValid = true;
                    }
                    else
                    {
                        ZentavikLogger.appINFO.Debug(
                            this.GetType().Name + " - NO valid Check Sum " + formatted.ToString());

                    }
                       
                }

                ZentavikLogger.appINFO.Debug(
                            this.GetType().Name +
                            " - get check " +
                            checkSumValid.ToString()+ "-&&-"+ servicePath + "-&&-" + System.IO.File.Exists(servicePath) );

                // Requires a matching digest and an existing service executable; otherwise the
                // else branch returns false and the package stays on disk.
                if (checkSumValid && servicePath != null && System.IO.File.Exists(servicePath))
                {
                    try {
                        

                                    // Reduces servicePath to the service's folder plus a trailing
                                    // separator, the form the update and backUp paths below are
                                    // built from.
                                    servicePath = System.IO.Path.GetDirectoryName(servicePath);
                                    string updatePathTemp = System.IO.Path.Combine(servicePath, @"update\");
                                    ZentavikLogger.appINFO.Debug(
                                            this.GetType().Name + " updatePathTemp ----" + updatePathTemp);
                               
                                  
                                servicePath = servicePath + System.IO.Path.DirectorySeparatorChar;

                                    ZentavikLogger.appINFO.Debug(
                                        this.GetType().Name + " get only dir " + servicePath);
                    } catch (System.Exception ex)
            {
                ZentavikLogger.appINFO.Error(ex);
            }
           

            ZentavikLogger.appINFO.Debug(
                this.GetType().Name + " config new dir ");
                    string updatePath = servicePath + "update\\";
                    string backUpPath = servicePath + "backUp\\";
                    ZentavikLogger.appINFO.Debug(
                    this.GetType().Name + " check update dir ");
                    // The update folder's files are deleted before extraction because
                    // ExtractToDirectory throws when a target file already exists.
                    if (System.IO.Directory.Exists(updatePath))
                    {

                        foreach (var file in System.IO.Directory.GetFiles(updatePath, "*"))
                        {
                            System.IO.File.Delete(file);
                        }

                        ZentavikLogger.appINFO.Debug(
                            "Clear " + updatePath);

                    }
                    else
                    {
                        System.IO.Directory.CreateDirectory(updatePath);

                        ZentavikLogger.appINFO.Debug(
                            "Create " + updatePath);

                    }

                    ZentavikLogger.appINFO.Debug(
                                this.GetType().Name + " ExtractToDirectory ");
                    try
                    {

                        // A failed extraction returns false before the service is stopped, so the
                        // running service is left as it was.
                        System.IO.Compression.ZipFile.ExtractToDirectory(path, updatePath);

                    }
                    catch (System.Exception ex)
                    {
                        ZentavikLogger.appINFO.Error(ex);
                        return false;
                    }

                    // This flag starts as true and becomes false only once the service is
                    // confirmed stopped. Files are replaced only when it is false.
                    bool serviceRunning = true;
                    
                    // isServiceRunning counts every state other than Stopped as running, so a
                    // paused or pending service is also sent a stop.
                    if (isServiceInstalled("ZentavikUpdateService"))
                    {
                       serviceRunning= isServiceRunning("ZentavikUpdateService");

                    }
                    else
                    {
                        ZentavikLogger.appINFO.Debug(
                                 "  Update not installed ");
                        return false;
                    }
                   
                    
                    
                    if (serviceRunning)
                {
                    if (serviceStop("ZentavikUpdateService"))
                    {
                        serviceRunning = false;
                    }
                }

                    // A service that did not stop keeps its files and the backup; nothing is
                    // installed.
                    if (serviceRunning)
                    {
                        return false;
                    }



                    // backUp is emptied of its top-level files so that it holds only the version
                    // about to be replaced.
                    if (System.IO.Directory.Exists(backUpPath))
                    {

                        foreach (var file in System.IO.Directory.GetFiles(backUpPath, "*"))
                        {
                            System.IO.File.Delete(file);
                        }

                    }
                    else
                    {
                        
                        System.IO.Directory.CreateDirectory(backUpPath);
                        ZentavikLogger.appINFO.Info("Create " + backUpPath);

                    }



                    if (!serviceRunning)
                    {

                        // Moves every top-level file of the service folder into backUp. A file
                        // that cannot be moved is logged and stays, and the copy of a same-named
                        // new file then throws and is logged too.
                        string[] files = System.IO.Directory.GetFiles(servicePath, "*");
                        ZentavikLogger.appINFO.Debug(
                                    "Zentavik Move ");

                        foreach (string file in files)
                        {
                            string fileName = System.IO.Path.GetFileName(file);
                            try
                            {
                                System.IO.File.Move(file, backUpPath + fileName);
                            }
                            catch (System.Exception ex)
                            {
                                ZentavikLogger.appINFO.Error(ex);
                            }
                        }
                        ZentavikLogger.appINFO.Debug(
                                    this.GetType().Name + " Copy new version - " + getZentavikUpdaterPath() + " - " + servicePath + @"ZentavikUpdate.exe");
                        string[] filesUpdate = System.IO.Directory.GetFiles(
                            updatePath, "*");
                        ZentavikLogger.appINFO.Info(
                            "Zentavik Copy ");
                        // The extracted files are copied flat into the service folder. File.Copy
                        // does not overwrite.
                        foreach (string file in filesUpdate)
                        {
                            string fileName = System.IO.Path.GetFileName(file);
                            try
                            {
                                System.IO.File.Copy(file, servicePath + fileName);
                            }
                            catch (System.Exception ex)
                            {
                                ZentavikLogger.appINFO.Error(ex);
                            }
                        }

                        // serviceStart returns 1 when the service runs, 2 when starting or reading
                        // the status threw, and 3 when it is still not running after polling.
                        int serviceStartRes = serviceStart("ZentavikUpdateService");

                        try
                        {
                                // The package is deleted after the start attempt whatever the
                                // result, so the same update.data is not installed again on the
                                // next check.
                                System.IO.File.Delete(path);
                            
                        }
                        catch (System.Exception ex)
                        {
                            ZentavikLogger.appINFO.Error(ex);
                        }





                        // Only result 2 calls reestablishUpdater to copy the backup back; result 3
                        // is only logged. All three cases return true once the files were swapped.
                        if (serviceStartRes == 1)
                        {
                            ZentavikLogger.appINFO.Debug(
                                       this.GetType().Name + " serviceStart after update");
                            ZentavikLogger.appINFO.Debug(
                                        this.GetType().Name + " reestablishUpdater after update");
                        }
                        else if (serviceStartRes == 2)
                        {
                            ZentavikLogger.appINFO.Debug(
                                       this.GetType().Name + " serviceStart error");

                            bool res = reestablishUpdater();
                            ZentavikLogger.appINFO.Debug(
                                        this.GetType().Name + " reestablishUpdater" + res.ToString());
                        }
                        else 
                        {
                            ZentavikLogger.appINFO.Debug(
                                       this.GetType().Name + " serviceStart  not start");
                        }

                        ZentavikLogger.appINFO.Debug(
                                       this.GetType().Name + " serviceStart after update");


                        return true;
                        
                    }

                
                }
                else
                {
                    ZentavikLogger.appINFO.Debug(
                                       this.GetType().Name + " no valid file to update ");
                    return false;
                }
            }

            ZentavikLogger.appINFO.Debug(
                                       this.GetType().Name + " no file for update updater");
            return true;
        }

        /// <summary>
        /// Starts the service, then polls every 1.5 s up to ten times, about 15 s in all, for
        /// Running.
        /// </summary>
        public int serviceStart(string serviceName)
        {
            ZentavikLogger.appINFO.Debug(
                                        this.GetType().Name + " serviceStart - " + serviceName);
            System.ServiceProcess.ServiceController service = new System.ServiceProcess.ServiceController(serviceName);
            try
            {
                // Reading Status for a name with no service throws, which lands in the catch and
                // gives 2.
                ZentavikLogger.appINFO.Debug(
                                        this.GetType().Name + " Service  Status - " + service.Status.ToString());
                ZentavikLogger.appINFO.Debug(
                                        this.GetType().Name + " try to start");
                service.Start();
                for (var i = 0; i < 10; i++)
                {

                    System.Threading.Thread.Sleep(1500);
                    service.Refresh();
                    if (service.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        ZentavikLogger.appINFO.Debug(
                                        this.GetType().Name + " service running " + serviceName);
                        return 1;
                    }
                }

            }
            catch (System.Exception ex)
            {
                ZentavikLogger.appINFO.Debug(
                                        this.GetType().Name + " service error start " + serviceName);
                ZentavikLogger.appINFO.Error(ex);
                return 2;
            }

            ZentavikLogger.appINFO.Debug(
                                        this.GetType().Name + " service fail " + serviceName);
            return 3;
        }

        /// <summary>
        /// Stops the service, then polls every 1.5 s for up to 1000 rounds, about 25 minutes, for
        /// Stopped. An exception, for example for an unknown name, is logged and gives false.
        /// </summary>
        public bool serviceStop(string serviceName)
        {

            ZentavikLogger.appINFO.Debug(
                                        this.GetType().Name + "  serviceStop " + serviceName);
            try
            {
                var service = new System.ServiceProcess.ServiceController(serviceName);

                ZentavikLogger.appINFO.Debug(
                                        this.GetType().Name + "  current status " + service.Status.ToString());

                service.Stop();
                for (var i = 0; i < 1000; i++)
                {

                    // The status is logged before the Refresh below, so each line shows the state
                    // from the previous poll.
                    ZentavikLogger.appINFO.Debug(
                                        this.GetType().Name + "  try to stop  " + service.Status.ToString());
                    System.Threading.Thread.Sleep(1500);
                    service.Refresh();
                    if (service.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                    {
                        ZentavikLogger.appINFO.Debug(
                                        this.GetType().Name + " serviceStop  " + service.Status.ToString());
                        return true;
                    }
                }

                ZentavikLogger.appINFO.Debug(
                                        this.GetType().Name + " service not stops  " + service.Status.ToString());
            }
            catch (System.Exception ex)
            {
                ZentavikLogger.appINFO.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Scans all services for an exact, case-sensitive ServiceName match. An enumeration
        /// failure is logged and reported as not installed.
        /// </summary>
        public bool isServiceInstalled(string serviceName)
        {
            ZentavikLogger.appINFO.Debug(
                                        this.GetType().Name + "  isServiceInstalled " + serviceName);

            try
            {
                var services = System.ServiceProcess.ServiceController.GetServices();
                foreach (var service in services)
                {
                    if (service.ServiceName == serviceName)
                    {
                        ZentavikLogger.appINFO.Debug(
                                        this.GetType().Name + "  Service Installed " + serviceName);
                        return true;
                    }
                }



            }
            catch (System.Exception ex)
            {
                ZentavikLogger.appINFO.Error(ex);

            }

            ZentavikLogger.appINFO.Debug(
                                     this.GetType().Name + "  Service not Installed " + serviceName);
            return false;
        }

        /// <summary>
        /// Finds the service as isServiceInstalled does, then opens a new controller to read its
        /// status. Any status but Stopped counts as running. A missing service or an exception
        /// gives false.
        /// </summary>
        public bool isServiceRunning(string serviceName)
        {
            ZentavikLogger.appINFO.Debug(
                                    this.GetType().Name + "  isServiceRunning " + serviceName);
            try
            {
                var services = System.ServiceProcess.ServiceController.GetServices();
                foreach (var service in services)
                {
                    if (service.ServiceName == serviceName)
                    {
                        var serviceController = new System.ServiceProcess.ServiceController(serviceName);
                        if (serviceController.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                        {
                            ZentavikLogger.appINFO.Debug(
                                    this.GetType().Name + "  Service Running " + serviceName);
                            return true;
                        }
                        else
                        {
                            ZentavikLogger.appINFO.Debug(
                                    this.GetType().Name + "  Service not Running " + serviceName);
                            return false;
                        }
                    }
                }



            }
            catch (System.Exception ex)
            {
                ZentavikLogger.appINFO.Error(ex);

            }
            ZentavikLogger.appINFO.Debug(
                                    this.GetType().Name + "  Service not find" + serviceName);
            return false;
        }

        /// <summary>
        /// Queries WMI Win32_Service by name and returns the PathName of the first match, or null
        /// when nothing matches or the query throws.
        /// </summary>
        public static string getPathOfService(string serviceName)
        {

            try
            {
                // Backslashes and single quotes are escaped so the name stays inside the WQL
                // string literal; for example O'x becomes O\'x. A null name becomes an empty one.
                string escapedName = (serviceName ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                var searcher = new System.Management.ManagementObjectSearcher(
        new System.Management.WqlObjectQuery(string.Format("SELECT * FROM Win32_Service WHERE Name = '{0}'", escapedName)));


                foreach (System.Management.ManagementObject service in searcher.Get())
                {
                    return service.GetPropertyValue("PathName").ToString();
                }


            }
            catch (System.Exception ex)
            {
                ZentavikLogger.appINFO.Debug(ex);
            }
            return null;
        }

        /// <summary>
        /// Builds windir, a system folder, \drivers\, the name and .sys. Example: nx064 with a
        /// bitness other than i gives C:\Windows\Sysnative\drivers\nx064.sys. Sysnative lets a
        /// 32-bit process reach the real System32 past file-system redirection on 64-bit Windows.
        /// </summary>
        public string getDriverSystemPath(string driverName)
        {
            string systemFolder = @"\Sysnative";
            if (ZentavikProperties.Instance.getOsBits() == "i")
            {
                systemFolder = @"\System32";
            }
            return System.Environment.GetEnvironmentVariable("windir") + systemFolder + @"\drivers\" + driverName + ".sys";
        }
        public bool checkUpdateDriver()
        {



            string driverFromZentavikPath = getZentavikDriverPath();
            System.Version versionInZentavik;
            try
            {
                // getVersionByPath logs its own errors and returns null rather than throwing.
                versionInZentavik = getVersionByPath(driverFromZentavikPath);
            }
            catch
            {
                ZentavikLogger.appINFO.Debug(
                    "catch driverVersionInZentavik");
                return false;

            }

            string driverInSysPath = getDriverSystemPath(ZentavikProperties.Instance.getDriverName());
            System.Version versionInSys = null;
            try
            {
                // A missing or unreadable installed file yields null, which the test below counts
                // as needing the update.
                versionInSys = getVersionByPath(driverInSysPath);
            }
            catch
            {
                ZentavikLogger.appINFO.Debug(
                    "catch driverVersionInSys");

            }


            try
            {
                if (versionInSys == null || versionInZentavik > versionInSys)
                {
                    ZentavikLogger.appINFO.Debug(
                        " checkUpdateDriver Update");
                    return true;
                }
                else
                {
                    ZentavikLogger.appINFO.Debug(
                        " checkUpdateDriver no update Update");
                    return false;
                }

            }
            catch (System.Exception ex)
            {
                ZentavikLogger.appINFO.Error(ex);
            }
            return false;
        }
        /// <summary>
        /// Copies the bundled driver to the path of the current driver name. File.Copy does not
        /// overwrite, so an existing file there makes the copy throw, which is logged and gives
        /// false.
        /// </summary>
        public bool reestablishDriver()
        {
            ZentavikLogger.appINFO.Debug(
                                    this.GetType().Name + "  reestablishDriver run");
            ZentavikLogger.appINFO.Debug(
                                    this.GetType().Name + "  d/" + System.Environment.CurrentDirectory +
                                                            "l/" + System.Reflection.Assembly.GetExecutingAssembly().Location +
                                                            "p/" + ZentavikProperties.Instance.getOsBits() + ZentavikProperties.Instance.getOsVersion());
            string driverFromZentavikPath = getZentavikDriverPath();
            string driverInSysPath = getDriverSystemPath(ZentavikProperties.Instance.getDriverName());
            ZentavikLogger.appINFO.Debug(
                                    this.GetType().Name + " driverPath " + driverFromZentavikPath + " - " + driverInSysPath);

            if (System.IO.File.Exists(driverFromZentavikPath))
            {

                try {
                    ZentavikLogger.appINFO.Debug(
                                    this.GetType().Name + " Driver Exists ");
                    System.IO.File.Copy(driverFromZentavikPath, driverInSysPath);
                    return true;
                } catch (System.Exception ex)
                {
                    ZentavikLogger.appINFO.Error(ex);
                }
                
            }

            ZentavikLogger.appINFO.Debug(
                                    this.GetType().Name + " reestablishDriver end");
            return false;
        }

        /// <summary>
        /// Restores ZentavikUpdateService from its backUp folder: stop the service, delete its
        /// files, copy the backup back in, start again. Always returns false.
        /// </summary>
        public bool reestablishUpdater()
        {
            ZentavikLogger.appINFO.Debug(
                                    this.GetType().Name + "  reestablishUpdater run");
            // The service's folder comes from the WMI PathName, the same source checkUpdateUpdater
            // uses, so both agree on where backUp is.
            string updaterWorkingDir = getPathOfService("ZentavikUpdateService");
            ZentavikLogger.appINFO.Debug(
                                    this.GetType().Name + " appPath " + updaterWorkingDir);
            updaterWorkingDir = System.IO.Path.GetDirectoryName(updaterWorkingDir);
            string backUpPath = System.IO.Path.Combine( updaterWorkingDir,"backUp")+ System.IO.Path.DirectorySeparatorChar;
            updaterWorkingDir = updaterWorkingDir + System.IO.Path.DirectorySeparatorChar;

            ZentavikLogger.appINFO.Debug(
                                    this.GetType().Name + " backUpPath " + backUpPath);
            // Restoring goes ahead only when the backup folder holds ZentavikUpdate.exe; otherwise
            // nothing is touched.
            if (System.IO.Directory.Exists(backUpPath) && System.IO.File.Exists(backUpPath + @"\ZentavikUpdate.exe"))
            {

                bool serviceRunning = true;
                bool zentavikServiceInstalled = false;
                zentavikServiceInstalled = isServiceInstalled("ZentavikUpdateService");
                if (zentavikServiceInstalled)
                {
                    serviceRunning = isServiceRunning("ZentavikUpdateService");

                }
                else
                {
                    ZentavikLogger.appINFO.Debug(
                             this.GetType().Name + "  Update not installed ");
                    return false;
                }
                ZentavikLogger.appINFO.Debug(
                                    this.GetType().Name + "zentavikServiceInstalled  --- " + zentavikServiceInstalled.ToString());
                ZentavikLogger.appINFO.Debug(
                                    this.GetType().Name + "zentavikUpdateStopped  --- " + serviceRunning.ToString());
                if (serviceRunning)
                {
                    if (serviceStop("ZentavikUpdateService"))
                    {
                        serviceRunning = false;
                    }
                }

                // Runs only once the service is stopped. The working folder's top-level files are
                // deleted rather than moved, because the backup is what is being restored.
                // GetFiles lists files only, so the backUp and update folders themselves stay.
                if (!serviceRunning)
                {
                    string[] files = System.IO.Directory.GetFiles(updaterWorkingDir, "*");
                    ZentavikLogger.appINFO.Debug(
                                "Zentavik Move ");

                    foreach (string file in files)
                    {
                        try
                        {
                            System.IO.File.Delete(file);
                        }
                        catch (System.Exception ex)
                        {
                            ZentavikLogger.appINFO.Error(ex);
                        }
                    }
                    ZentavikLogger.appINFO.Debug(
                                this.GetType().Name + " Copy new version - " + getZentavikUpdaterPath() + " - " + updaterWorkingDir + @"ZentavikUpdate.exe");
                    string[] filesBackUp = System.IO.Directory.GetFiles(
                        backUpPath, "*");
                    ZentavikLogger.appINFO.Info(
                        "Zentavik Copy ");
                    foreach (string file in filesBackUp)
                    {
                        string fileName = System.IO.Path.GetFileName(file);
                        try
                        {
                            System.IO.File.Copy(file, updaterWorkingDir + fileName);
                        }
                        catch (System.Exception ex)
                        {
                            ZentavikLogger.appINFO.Error(ex);
                        }
                    }
                    // The start result is not checked, and nothing is retried.
                    serviceStart("ZentavikUpdateService");

                
                    
                }

               ZentavikLogger.appINFO.Debug(
                                    this.GetType().Name + " reestablishUpdater end");
            }
            return false;
        }


        /// <summary>
        /// Installs the bundled driver as "nx". If that name is taken by a foreign file or the copy
        /// fails, it tries nx064 through nx093 (30 names). The name that works is recorded as the
        /// current driver name and gives true.
        /// </summary>
        public bool renewDriver()
        {
            // Without the bundled file there is nothing to copy, so false is returned before any
            // name is tried.
            string pathToDriver = getZentavikDriverPath();
            if (!System.IO.File.Exists(pathToDriver))
            {
                return false;
            }

            if (!setupDriver("nx", pathToDriver))
            {
                // Example: i = 64 gives nx064 and i = 93 gives nx093; the 0 comes from the literal
                // prefix.
                for (int i = 64; i < 94; i++)
                {
                    string driverName = "nx0" + i;

                    if (setupDriver(driverName, pathToDriver))
                    {
                        // Recording the name makes getDriverName return it, which
                        // checkUpdateDriver, reestablishDriver and delDriver then use.
                        ZentavikProperties.Instance.setDriverName(driverName);
                        return true;
                    }

                }
            }
            else
            {
                ZentavikProperties.Instance.setDriverName("nx");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries to delete nx and nx064 through nx093. nx is skipped here when it is the current
        /// name, and delDriver also skips the current name for the numbered ones. Always returns
        /// false.
        /// </summary>
        public bool cleaningUnusedDrivers()
        {
            if (ZentavikProperties.Instance.getDriverName() != "nx")
            {
                delDriver("nx");

            }


            for (int i = 64; i < 94; i++)
            {
                string driverName = "nx0" + i;
                delDriver(driverName);


            }

            return false;
        }

        private void delDriver(string driverName)
        {


            string existsDriverPath = getDriverSystemPath(driverName);

            // All three tests must hold: the file exists, it is not the current driver, and
            // isZentavikDriverByPath recognises it. A file of the same name that is not recognised
            // stays.
            if (System.IO.File.Exists(existsDriverPath) &&
                ZentavikProperties.Instance.getDriverName() != driverName &&
                isZentavikDriverByPath(existsDriverPath))
            {
                try
                {
                    System.IO.File.Delete(existsDriverPath);

                }
                catch (System.Exception ex)
                {
                    ZentavikLogger.appINFO.Error("Unreg" + driverName);
                    // When the file cannot be deleted, the driver name is passed to
                    // nf_unRegisterDriver; the file itself stays on disk.
                    nfapinet.NFAPI.nf_unRegisterDriver(driverName);
                    ZentavikLogger.appINFO.Error(ex);

                }
            }

        }

        /// <summary>
        /// Refuses a name whose existing file is not recognised as this product's driver.
        /// </summary>
        private bool setupDriver(string driverName, string driverPath)
        {

            string targetDriverPath = getDriverSystemPath(driverName);
            if (System.IO.File.Exists(targetDriverPath) && !isZentavikDriverByPath(targetDriverPath))
            {
                return false;
            }

            try
            {
                // A recognised file already at the target also makes this copy throw, since
                // File.Copy does not overwrite. That name returns false and renewDriver moves on
                // to the next one.
                System.IO.File.Copy(driverPath, targetDriverPath);
            }
            catch (System.Exception ex)
            {

                ZentavikLogger.appINFO.Error(ex);
                return false;

            }

            return true;

        }

        /// <summary>
        /// Resolves the name to the system drivers folder; see getDriverInfoByPath for the keys.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> getDriverInfo(string driverName)
        {
            string driverPath = Instance.getDriverSystemPath(driverName);
            return getDriverInfoByPath(driverPath);
        }

        /// <summary>
        /// Always holds exists as True or False. For an existing file it adds v, issuer and sha in
        /// that order. If any step throws, the keys added so far remain and the rest are missing. A
        /// file without a readable version stops at v, because ToString on the null result throws.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> getDriverInfoByPath(string driverPath)
        {
            System.Collections.Generic.Dictionary<string, string> result =
                            new System.Collections.Generic.Dictionary<string, string>();


            bool haveDriver = System.IO.File.Exists(driverPath);
            result.Add("exists", haveDriver.ToString());
            if (haveDriver)
            {
                try
                {
                    System.Version ver = getVersionByPath(driverPath);
                    result.Add("v", ver.ToString());
                    result.Add("issuer", ZentavikJournal.Instance.getFileIssuerByPath(driverPath));
                    result.Add("sha", ZentavikJournal.Instance.getFileShaByPath(driverPath));
                }
                catch
                {

                }

            }

            return result;

        }

        public static System.Version getVersionByPath(string driverPath)
        {


            System.Version versionTmp = null;
            try
            {
                System.Diagnostics.FileVersionInfo myFileVersionInfo =
                    System.Diagnostics.FileVersionInfo.GetVersionInfo(driverPath);
                System.Text.RegularExpressions.Regex rgx =
                    new System.Text.RegularExpressions.Regex("[a-zA-Z ;,:]");
                versionTmp = System.Version.Parse(rgx.Replace(myFileVersionInfo.FileVersion, ""));



                return versionTmp;
            }
            catch (System.Exception ex)
            {
                ZentavikLogger.appINFO.Error(ex);
            }

            return versionTmp;
        }



        /// <summary>
        /// Recognises this product's driver by its SHA-1, as uppercase hex, being a key in the
        /// table below, and by its version string being among the table's values.
        /// </summary>
        private bool isZentavikDriverByPath(string path)
        {



            System.Collections.Generic.Dictionary<string, string> res = getDriverInfoByPath(path);

            System.Collections.Generic.Dictionary<string, string> validShaVerPair =
                new System.Collections.Generic.Dictionary<string, string>()
             {{"3411FB1911A9F9B29EA30419A75C1AEFAA7E51FA" ,"1.6.1.1"},
                 {"DDB84524AE008A32299238DF8174D55D4D96769A" ,"1.6.1.1"},
                 {"008D49B5AE5C7841ABB9D4D38B08C609E95CAE6B" ,"1.6.0.7"},
                 {"18182E646BDD2F89E759711384BDA969BA95EAD0" ,"1.6.0.7"},
                 {"297FAE559E1FAC4215F150D5A6C8828468A910B1" ,"1.5.9.4"},
                 {"E4A5AB59F82749E698AE93CE21F708D3768FDE11" ,"1.5.9.4"},
                 {"1293CFCDD7FF63CC774E2E10C0FF2222B8663AB5" ,"1.5.9.7"},
                 {"58E00020527E23BD0388BF04F477CDAFB20BFA0B" ,"1.5.9.7"},
                 {"469DE95E6701CFD82F462B174BA16387502EB4D1" ,"1.5.9.7"},
                 {"B65EDFF300EE73AE35C2F1EFE3EB8D1AB4D9CC2C" ,"1.5.9.7"},
                 {"3E46E419515C44B85B85B1689AC83E5C80714DBB" ,"1.5.9.7"},
                 {"B44866D1CB2F268F3204D60B9022D5D1D57443A8" ,"1.6.0.2"},
                 {"A3B5864B3B46D8882929DE0B9D82AA7D4F6CC813" ,"1.6.0.2"},
                 {"BE4943A252C511D391406538CFA911F3DD8B3A58" ,"1.6.0.2"},
                 {"978739AE8493FDCF3F0DE0A115882A214A7CDB14" ,"1.6.0.2"},
                 {"1547244DB8B1C765CA66A1017DB47570DD90DBFF" ,"1.6.0.2"},
                 {"62A6C38997024657EAE184A0E048BB19BD87C027" ,"1.4.8.0"}
             };



            string version = "";
            string sha = "";

            try
            {
                // A key absent because getDriverInfoByPath stopped early throws
                // KeyNotFoundException. The exception is logged and the value stays empty, which
                // fails the table checks below.
                version = res["v"];

            }
            catch (System.Exception ex)
            {
                ZentavikLogger.appINFO.Error(ex);
            }
            try
            {
                sha = res["sha"];
            }
            catch (System.Exception ex)
            {
                ZentavikLogger.appINFO.Error(ex);
            }




            if (!validShaVerPair.ContainsKey(sha))
            {
                return false;


            }


            // FirstOrDefault returns a default pair with a null Key when no value matches, so an
            // unlisted version gives false.
            if (string.IsNullOrEmpty(validShaVerPair.FirstOrDefault(x => x.Value == version).Key))
            {
                return false;
            }
            return true;


        }

        /// <summary>
        /// Returns the folder of the running zentavikMonitor process, or null. It gives run = 3
        /// when the process is found, and run = 1 when it is not found or its module cannot be
        /// read.
        /// </summary>
        public static string getPathMonitorProcesses(out int run)
        {
            // Example: C:\Apps\zentavikMonitor.exe loses its last 19 characters and returns
            // C:\Apps\ with the trailing separator kept.
            string res = "";
            run = 0;
            try
            {
                // Indexing [0] throws when no zentavikMonitor process exists, so that case reaches
                // the catch with run = 1 and res still empty.
                string monitorFilePath = (System.Diagnostics.Process.GetProcessesByName("zentavikMonitor")[0].MainModule.FileName);
                ZentavikLogger.appINFO.Info("path1");
                ZentavikLogger.appINFO.Info(monitorFilePath);


                res = monitorFilePath;

                if (System.Diagnostics.Process.GetProcessesByName("zentavikMonitor").Length == 0)
                {
                    ZentavikLogger.appINFO.Debug("nothing");
                    run = 1;
                }
                else
                {
                    ZentavikLogger.appINFO.Debug("run");
                    run = 3;
                }
            }
            catch (System.Exception ec)
            {
                ZentavikLogger.appINFO.Debug("getpathfail");
                run = 1;
                ZentavikLogger.appINFO.Debug(ec);
            }
            // Drops the file name zentavikMonitor.exe, the last 19 characters of the executable
            // path. Paths of 19 characters or fewer give null.
            if (res != "" && res.Length > 19)
            {
                res = res.Substring(0, res.Length - 19);
                return res;
            }
            return null;
        }
    }
}

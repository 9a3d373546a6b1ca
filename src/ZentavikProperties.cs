using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace zentavik
{
    /// <summary>
    /// Reach it only through Instance. The private constructor blocks other construction, and
    /// Get45PlusFromRegistry writes into Instance rather than into a passed object.
    /// </summary>
    public class ZentavikProperties
    {
        public int authStatus;
        public int netStatus;
        private AesManaged zentavikAes = new AesManaged();
        /// <summary>
        /// Used as the CBC IV by saveCurrentProfile and loadProfile. AES needs it to encode to
        /// exactly 16 bytes. Changing it, or the key below, leaves any "data" value already in the
        /// registry undecryptable, and loadProfile then returns "".
        /// </summary>
        private byte[] zentavikIV = Encoding.UTF8.GetBytes("IV_PLACEHOLDER__");
        /// <summary>
        /// AES accepts only 16, 24 or 32 key bytes. Any other length makes the Key assignment in
        /// the helpers throw, which saveCurrentProfile reports as false and loadProfile as "".
        /// </summary>
        private byte[] zentavikKey = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_");
        public JArray ageClasses;
        public string blockPageHTML = "";
        public JArray blocks;
        /// <summary>
        /// Position in baseurls of the server in use. It starts at 0 and only getBaseUrl changes
        /// it.
        /// </summary>
        private int baseurlIndex;

        /// <summary>
        /// Order matters: getBaseUrl steps through these in sequence and wraps from the last back
        /// to the first.
        /// </summary>
        private readonly string[] baseurls = new[]
        {
            "https://info.contentfilter.example/index.php",
            "http://203.0.113.10/index.php",
            "http://info.contentfilter.example/index.php",
            "https://info1.contentfilter.example/index.php"
        };

        /// <summary>
        /// Instance sets this to "64 bit" or "32 bit". It stays "undefine" only if startup threw
        /// before that assignment, and getOsBits then returns "".
        /// </summary>
        private string bit = "undefine";
        public bool checkSslEnable = false;
        public JArray categories;
        public JToken categoriesObjList;
        /// <summary>
        /// "1" means "not loaded yet" to getCacheTS, so storing the literal "1" makes every call go
        /// back to the registry.
        /// </summary>
        private string cacheTS = "1";
        private string deviceName = "";
        private string driverName = "nx";
        public string dotnetVersion = "";
        public string zentavikVersion = "2,028",
            appName = "ZentavikWindowsClient";

        public Version appVersion = Assembly.GetExecutingAssembly().GetName().Version;

        private string ixdazo_user_token = "";
        private string refreshToken = "";
        private static ZentavikProperties instance;
        /// <summary>
        /// When true, getDBCacheExp replaces the configured expiry with 86400.
        /// </summary>
        public bool isNetworkProblem = false;
        /// <summary>
        /// Failure counter read by getBaseUrl. Above 1 it triggers a server switch and is reset to
        /// 0.
        /// </summary>
        public int networkProblem;
        public bool isOrganization;

        /// <summary>
        /// Instance switches parentalControls and blockCategory on before anything else can read
        /// this object.
        /// </summary>
        public Profile profileObj = new Profile();
        /// <summary>
        /// Reported as "driverInit" by getAppInfo.
        /// </summary>
        public string proxy = "",
            nfinit = "1";

        public string[] pAllows =
        {
            "python",
            "avp",
            "avpsus",
            "zentavik",
            "eticumupdate",
            "zentavikMonitor",
            "svchost"
        };
        public string platform = "undefine";
        public JObject userData;

        /// <summary>
        /// Status codes refreshed by getAppInfo; see the comments there for what each value means.
        /// </summary>
        public string monitorStatus = "0",
            updaterStatus = "0",
            driverState;

        public string organization = "";

        public string profileHash = "";
        public string sslCheckUrl = "http://info.contentfilter-alt.example/index.php",
            appMode = "filter";

        private OperatingSystem winVersion;

        public string userId = "";
        public string user_email = "";
        private string uid = "";
        public bool youtubeRestrictedMode;
        public JArray services;
        public Newtonsoft.Json.Linq.JObject currentProfile;
        /// <summary>
        /// Cache for getConfigurationParam; 0 means not loaded.
        /// </summary>
        public long recordPackage;
        public string userInfo;
        public bool auth;
        public bool interactiveMode;
        public bool onlineSendEnv;
        public string ixdazo_user = "";
        public bool sslEnable = true;
        public System.Collections.Generic.List<string> badUrls = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Replaced wholesale on each getAppInfo call, so entries from an earlier call do not carry
        /// over.
        /// </summary>
        public Dictionary<string, string> appInfo = new Dictionary<string, string>();

        /// <summary>
        /// Empty means not loaded. getAccessToken fills it from the registry and setAccessToken and
        /// delAccessToken update it.
        /// </summary>
        private string accessToken = "";

        private ZentavikProperties()
        {
        }

        /// <summary>
        /// The first access creates the object and sets profile defaults. It then records OS
        /// bitness, version, product name and .NET version. instance is assigned before
        /// Get45PlusFromRegistry runs, so that method's own use of Instance returns this same
        /// object instead of building a second one.
        /// </summary>
        public static ZentavikProperties Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ZentavikProperties();
                    instance.profileObj.parentalControls = "on";
                    instance.profileObj.blockCategory = "on";
                    // Any failure below is swallowed. If ProductName or the key is missing,
                    // GetValue or ToString throws: bit and winVersion are already set, but
                    // platform stays "undefine" and the .NET lookup is skipped.
                    try
                    {
                        var os = Environment.Is64BitOperatingSystem ? "64 bit" : "32 bit";
                        // On a 64-bit OS the Wow6432Node branch is read; the plain CurrentVersion
                        // path is used only on 32-bit.
                        var subkey = "SOFTWARE\\Wow6432Node\\Microsoft\\Windows NT\\CurrentVersion";
                        if (os == "32 bit")
                        {
                            subkey = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
                        }
                        var localKey = Registry.LocalMachine.OpenSubKey(subkey);
                        instance.bit = os;
                        instance.winVersion = Environment.OSVersion;
                        // Example: product "Windows 10 Pro" on 64-bit gives "Windows 10 Pro 64
                        // bit".
                        instance.platform = localKey.GetValue("ProductName").ToString() + " " + os;
                        Get45PlusFromRegistry();
                    }
                    catch
                    {
                    }
                }

                return instance;
            }
        }

        public void setDeviceName(string name)
        {
            // Null or empty names are ignored, so the earlier name is kept.
            if (name != null && name != "")
            {
                deviceName = name;
            }
        }

        /// <summary>
        /// Maps the bitness recorded by Instance to a one-letter code: "a" for 64 bit, "i" for 32
        /// bit, "" if unset.
        /// </summary>
        public string getOsBits()
        {
            try
            {
                switch (bit)
                {
                    case "64 bit":
                        return "a";
                    case "32 bit":
                        return "i";
                }
            }
            catch (Exception ex)
            {
                ZentavikLogger.appINFO.Debug(ex);
            }

            return "";
        }

        /// <summary>
        /// Rebuilds appInfo from the driver info, then adds updater, .NET, driver-init and monitor
        /// entries, and updates updaterStatus and monitorStatus along the way. Dictionary.Add
        /// throws on a duplicate key, and the updater block is not guarded, so the driver
        /// dictionary must not already hold "driverName" or "updater".
        /// </summary>
        public void getAppInfo()
        {
            appInfo = ZentavikUpdater.getDriverInfo(getDriverName());
            if (!string.IsNullOrEmpty(getDriverName()))
            { 
                appInfo.Add("driverName", getDriverName());
            }
            
            // Updater codes: "0" not installed, "1" installed but its path cannot be found, "2"
            // found but not running, "3" running.
            if (ZentavikUpdater.Instance.isServiceInstalled("ZentavikUpdateService"))
            {
                if (ZentavikUpdater.getPathOfService("ZentavikUpdateService") != null)
                {
                    var versionUpdater = ZentavikUpdater.getVersionByPath(ZentavikUpdater.getPathOfService("ZentavikUpdateService"));
                    if (versionUpdater != null)
                    {
                        appInfo.Add("updaterVersion", versionUpdater.ToString());
                    }
                    
                    if (ZentavikUpdater.Instance.isServiceRunning("ZentavikUpdateService"))
                    {
                        appInfo.Add("updater", "3");
                        updaterStatus = "3";
                    }
                    else
                    {
                        appInfo.Add("updater", "2");
                        updaterStatus = "2";
                    }
                }
                else
                {
                    appInfo.Add("updater", "1");
                    updaterStatus = "1";
                }
            }
            else
            {
                appInfo.Add("updater", "0");
                updaterStatus = "0";
            }

            try
            {
                appInfo.Add("dotnet", dotnetVersion);
            }
            catch
            {
            }

            try
            {
                appInfo.Add("driverInit", nfinit);
            }
            catch
            {
            }

            try
            {
                // mRun is filled by getPathMonitorProcesses and is reported as both monitorRun and
                // monitorStatus.
                var mRun = 0;
                var monitorPath = ZentavikUpdater.getPathMonitorProcesses(out mRun);
                if (monitorPath != null)
                {
                    // The file name is appended with no separator, so a directory must already end
                    // in one. For example "C:\m\" gives "C:\m\zentavikMonitor.exe".
                    monitorPath = monitorPath + "zentavikMonitor.exe";
                    appInfo.Add("monitorPath", monitorPath);
                    appInfo.Add("monitorRun", mRun.ToString());
                    monitorStatus = mRun.ToString();
                    // If no version can be read, ToString throws into the catch below. Entries
                    // already added are kept and later ones are skipped.
                    appInfo.Add("monitorVersion", ZentavikUpdater.getVersionByPath(monitorPath).ToString());
                }
                else
                {
                    // Fallback when no running monitor was found: the path comes from the registry
                    // and the run code is "4".
                    monitorPath = getPathMonitorRegistry();
                    if (monitorPath != null)
                    {
                        monitorPath = monitorPath + "zentavikMonitor.exe";
                        appInfo.Add("monitorPath", monitorPath);
                        appInfo.Add("monitorRun", "4");
                        monitorStatus = "4";
                        appInfo.Add("monitorVersion", ZentavikUpdater.getVersionByPath(monitorPath).ToString());
                    }
                    else
                    {
                        // Neither source had a path. monitorPath is reported as "0" and
                        // monitorStatus as "2", and no monitorRun entry is added.
                        appInfo.Add("monitorPath", "0");
                        monitorStatus = "2";
                    }
                }
            }
            catch
            {
            }
        }

        public static string getPathMonitorRegistry()
        {
            RegistryKey localKey;
            try
            {
                localKey = Registry.LocalMachine.OpenSubKey("Software\\Zentavik\\update");
            }
            catch (Exception)
            {
                return "";
            }

            string v1 = null;

            if (localKey != null)
            {
                // The cast to string throws if the value is stored as a non-string registry type.
                v1 = (string) localKey.GetValue("monitorpath");
            }

            if (v1 != null)
            {
                return v1;
            }

            return null;
        }

        /// <summary>
        /// Maps OSVersion major.minor to a label: 6.1 gives "7", 6.2 and 6.3 give "8", major 10
        /// gives "10", anything else "". If Instance never set winVersion, the null access is
        /// caught, logged and returns "".
        /// </summary>
        public string getOsVersion()
        {
            try
            {
                switch (winVersion.Version.Major)
                {
                    case 6:
                        switch (winVersion.Version.Minor)
                        {
                            case 1:
                                return "7";
                            case 2:
                                return "8";
                            case 3:
                                return "8";
                        }

                        break;
                    case 10:
                        return "10";
                }
            }
            catch (Exception ex)
            {
                ZentavikLogger.appINFO.Debug(ex);
            }

            return "";
        }

        public string getDeviceName()
        {
            return deviceName;
        }

        public string getDriverName()
        {
            return driverName;
        }

        public void setDriverName(string newDriverName)
        {
            driverName = newDriverName;
        }

        /// <summary>
        /// Scans categoriesObjList in order and returns the name of the first entry whose id
        /// matches, or "" if none does or the list is null. Each element must be an object with an
        /// integer id, otherwise the casts throw to the caller.
        /// </summary>
        public string getCategoryById(int id)
        {
            var category = "";

            if (categoriesObjList != null)
            {
                foreach (var categoryObj in categoriesObjList)
                {
                    var item = (JObject) categoryObj;
                    if (id == (int) item["id"])
                    {
                        return (string) item["name"];
                    }
                }
            }

            return category;
        }

        /// <summary>
        /// Whichever setting is asked for first fills recordPackage, and later calls return that
        /// value even for a different key. A missing key gives null, which Convert.ToInt64 turns
        /// into 0, so nothing is cached and the next call reads again. The same happens when the
        /// configured value is 0.
        /// </summary>
        public long getConfigurationParam(string type)
        {
            if (recordPackage == 0)
            {
                var param = ConfigurationManager.AppSettings[type];
                // An empty setting is skipped, but a non-numeric one throws FormatException.
                if (param != "")
                {
                    var r = Convert.ToInt64(param);
                    recordPackage = r;
                }
            }

            return recordPackage;
        }

        /// <summary>
        /// Returns the named setting as a number, defaulting to 10000 when the key is absent or
        /// empty. Nothing is cached, so configuration is read on every call.
        /// </summary>
        public long getTimeOutCache(string type)
        {
            long cl = 10000;
            var param = ConfigurationManager.AppSettings[type] ?? cl.ToString();
            if (param != "")
            {
                cl = Convert.ToInt64(param);
            }

            return cl;
        }

        /// <summary>
        /// Reads "dbcacheexp" with a default of 100000. When isNetworkProblem is set, a parsed
        /// value is replaced by 86400; for example, a configured "3600" becomes 86400 during a
        /// network problem. An empty setting keeps 100000 even then.
        /// </summary>
        public long getDBCacheExp()
        {
            ZentavikLogger.appINFO.Debug("ZentavikProperties getDBCacheExp");
            long r = 100000; //Дефолтное значение
            var param = ConfigurationManager.AppSettings["dbcacheexp"] ?? r.ToString();
            if (param != "")
            {
                // Parsing happens before the network override, so a malformed value throws even
                // when 86400 would be used.
                var cc = Convert.ToInt64(param);
                if (isNetworkProblem == true)
                {
                    cc = 86400;
                }

                r = cc;
            }
            ZentavikLogger.appINFO.Debug("ZentavikProperties getDBCacheExp " + r);
            return r;
        }

        /// <summary>
        /// Unlike the refresh and access token getters, this reads the registry on every call. It
        /// copies a found value into ixdazo_user_token and returns "" if the value or key is
        /// absent.
        /// </summary>
        public string getToken()
        {
            RegistryKey localKey;
            try
            {
                localKey = Registry.LocalMachine.OpenSubKey("Software\\Zentavik\\v1");
            }
            catch (Exception)
            {
                return "";
            }

            string v1 = null;

            if (localKey != null)
            {
                v1 = (string) localKey.GetValue("token");
            }

            if (v1 != null)
            {
                ixdazo_user_token = v1;
                return v1;
            }

            return "";
        }

        /// <summary>
        /// DeleteValue throws when the value is already gone. That is swallowed, so the result is
        /// the same whether or not a token existed, and the method always returns "".
        /// </summary>
        public string deleteIxdazoToken()
        {
            try
            {
                var keyName = "Software\\Zentavik\\v1";
                using (var key = Registry.LocalMachine.OpenSubKey(keyName, true))
                {
                    key?.DeleteValue("token");
                }
            }
            catch (Exception)
            {
            }

            return "";
        }

        public string delRefreshToken()
        {
            // The field is cleared first, so the next getRefreshToken call goes back to the
            // registry whether or not the delete below succeeds.
            refreshToken = "";
            try
            {
                var keyName = "Software\\Zentavik\\v1";
                using (var key = Registry.LocalMachine.OpenSubKey(keyName, true))
                {
                    key?.DeleteValue("refreshToken");
                }
            }
            catch (Exception)
            {
            }

            return "";
        }

        public string delAccessToken()
        {
            accessToken = "";
            try
            {
                var keyName = "Software\\Zentavik\\v1";
                using (var key = Registry.LocalMachine.OpenSubKey(keyName, true))
                {
                    key?.DeleteValue("accessToken");
                }
            }
            catch (Exception)
            {
            }

            return "";
        }

        /// <summary>
        /// Serves the cached token if set. Otherwise it loads "refreshToken" from the registry once
        /// and caches it, returning "" when absent.
        /// </summary>
        public string getRefreshToken()
        {
            if (refreshToken != "")
            {
                return refreshToken;
            }

            RegistryKey localKey;
            try
            {
                localKey = Registry.LocalMachine.OpenSubKey("Software\\Zentavik\\v1");
            }
            catch (Exception)
            {
                return "";
            }

            string v1 = null;

            if (localKey != null)
            {
                v1 = (string) localKey.GetValue("refreshToken");
            }

            if (v1 != null)
            {
                refreshToken = v1;
                return v1;
            }

            return "";
        }

        /// <summary>
        /// Same cache-then-registry lookup as getRefreshToken, with debug logging of which source
        /// answered. Because "" marks "not loaded", an empty stored token is looked up again on
        /// every call.
        /// </summary>
        public string getAccessToken()
        {
            ZentavikLogger.appINFO.Debug("getAccessToken start");
            if (accessToken != "")
            {
                ZentavikLogger.appINFO.Debug("Get accessToken in mem");
                return accessToken;
            }

            ZentavikLogger.appINFO.Debug("Get accessToken in registryKey ");
            RegistryKey localKey;
            try
            {
                localKey = Registry.LocalMachine.OpenSubKey("Software\\Zentavik\\v1");
            }
            catch (Exception e)
            {
                ZentavikLogger.appINFO.Error(e);
                return "";
            }

            string v1 = null;

            if (localKey != null)
            {
                v1 = (string) localKey.GetValue("accessToken");
            }

            if (v1 != null)
            {
                ZentavikLogger.appINFO.Debug("registryKey token found");
                accessToken = v1;
                return v1;
            }

            ZentavikLogger.appINFO.Debug("accessToken registryKey null");
            return "";
        }

        /// <summary>
        /// Returns the current server. When more than one network problem has been counted, it
        /// moves to the next entry first. Example with four URLs: index 3 and networkProblem 2 give
        /// index 4, which fails the bounds test, so it wraps to 0 and returns the first URL.
        /// </summary>
        public string getBaseUrl()
        {
            var bs = "";

            if (networkProblem > 1)
            {
                // Обнуляем флаг проблемы с сетью
                networkProblem = 0;
                baseurlIndex++;

                if ((baseurlIndex + 1) > baseurls.Length)
                {
                    baseurlIndex = 0;
                }

                bs = baseurls[baseurlIndex];
                ZentavikLogger.appINFO.Debug("Change base " + bs);
            }
            else
            {
                bs = baseurls[baseurlIndex];
            }

            return bs;
        }

        /// <summary>
        /// Cached after the first successful read. A missing key makes OpenSubKey return null,
        /// GetValue then throws, and the catch returns "", as it does for a missing value.
        /// </summary>
        public string getUID()
        {
            if (uid != "")
            {
                return uid;
            }

            try
            {
                var uid1 = (string) Registry.LocalMachine.OpenSubKey("Software\\Zentavik\\v1").GetValue("uid");

                if (uid1 != null)
                {
                    uid = uid1;
                    return uid;
                }

                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Loads the "ts" value once it exists, using "1" as the "not loaded" marker. It returns ""
        /// when the value is missing and "1" when the key is missing or the read throws.
        /// </summary>
        public string getCacheTS()
        {
            if (cacheTS != "1")
            {
                return cacheTS;
            }

            try
            {
                var v1 = (string) Registry.LocalMachine.OpenSubKey("Software\\Zentavik\\v1").GetValue("ts");

                if (v1 != null)
                {
                    cacheTS = v1;
                    return cacheTS;
                }

                return "";
            }
            catch (Exception)
            {
                return "1";
            }
        }

        /**
         * Сохранение UID
         */
        public bool setUID(string uid)
        {
            // CreateSubKey returns the existing key if present, so this Software\Zentavik\v1 chain
            // is safe to repeat. It needs write access to HKLM, and failures are not caught here,
            // so they reach the caller.
            var sK = Registry.LocalMachine.OpenSubKey("Software", true);
            sK.CreateSubKey("Zentavik");
            var zentavikApp = sK.OpenSubKey("Zentavik", true);
            zentavikApp.CreateSubKey("v1");
            var zentavikSk = zentavikApp.OpenSubKey("v1", true);
            zentavikSk.SetValue("uid", uid);

            return true;
        }

        public bool setCacheTS(string cacheTSString)
        {
            // The field is updated before the registry write, so a failed write still changes what
            // getCacheTS returns in this process.
            cacheTS = cacheTSString;
            var sK = Registry.LocalMachine.OpenSubKey("Software", true);
            sK.CreateSubKey("Zentavik");
            var zentavikApp = sK.OpenSubKey("Zentavik", true);
            zentavikApp.CreateSubKey("v1");
            var zentavikSk = zentavikApp.OpenSubKey("v1", true);
            zentavikSk.SetValue("ts", cacheTSString);

            return true;
        }

        /// <summary>
        /// Encrypts the profile text with the fixed key and IV and stores it as the binary value
        /// "data". Encryption errors, including a null or empty profile, are logged and return
        /// false. Registry failures while opening keys happen outside the try and propagate.
        /// </summary>
        public bool saveCurrentProfile(string profile)
        {
            var sK = Registry.LocalMachine.OpenSubKey("Software", true);
            sK.CreateSubKey("Zentavik");
            sK = sK.OpenSubKey("Zentavik", true);
            sK.CreateSubKey("v1");
            sK = sK.OpenSubKey("v1", true);
            try
            {
                var encrypted = EncryptStringToBytes_Aes(profile, zentavikKey, zentavikIV);
                sK.SetValue("data", encrypted, RegistryValueKind.Binary);
            }
            catch (Exception e)
            {
                ZentavikLogger.appINFO.Error(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reverses saveCurrentProfile. A missing key or value leaves encryptedData null, which
        /// makes the decryptor throw, so it returns "". Corrupt data or a changed key or IV also
        /// ends up as "".
        /// </summary>
        public string loadProfile()
        {
            var encryptedData = (byte[]) Registry.LocalMachine.OpenSubKey("Software\\Zentavik\\v1")?.GetValue("data");
            var decryptedData = "";

            try
            {
                decryptedData = DecryptStringFromBytes_Aes(encryptedData, zentavikKey, zentavikIV);
            }
            catch (Exception e)
            {
                ZentavikLogger.appINFO.Error(e);
            }

            return decryptedData;
        }

        public bool setRefreshToken(string token)
        {
            var sK = Registry.LocalMachine.OpenSubKey("Software", true);
            sK.CreateSubKey("Zentavik");
            var zentavikApp = sK.OpenSubKey("Zentavik", true);
            zentavikApp.CreateSubKey("v1");
            var zentavikSk = zentavikApp.OpenSubKey("v1", true);
            zentavikSk.SetValue("refreshToken", token);
            refreshToken = token;

            return true;
        }

        public bool setAccessToken(string token)
        {
            var sK = Registry.LocalMachine.OpenSubKey("Software", true);
            sK.CreateSubKey("Zentavik");
            var zentavikApp = sK.OpenSubKey("Zentavik", true);
            zentavikApp.CreateSubKey("v1");
            var zentavikSk = zentavikApp.OpenSubKey("v1", true);
            zentavikSk.SetValue("accessToken", token);
            accessToken = token;

            return true;
        }

        public bool setUserName()
        {
            var sK = Registry.LocalMachine.OpenSubKey("Software", true);
            sK.CreateSubKey("Zentavik");
            var zentavikApp = sK.OpenSubKey("Zentavik", true);
            zentavikApp.CreateSubKey("update");
            var zentavikSk = zentavikApp.OpenSubKey("update", true);
            zentavikSk.SetValue("user", user_email);
            ZentavikLogger.appINFO.Debug("setUserName" + user_email);

            return true;
        }

        /// <summary>
        /// Stores zentavikVersion, for example "2,028", under the update key as a plain string.
        /// </summary>
        public bool setVersion()
        {
            var sK = Registry.LocalMachine.OpenSubKey("Software", true);
            sK.CreateSubKey("Zentavik");
            var zentavikApp = sK.OpenSubKey("Zentavik", true);
            zentavikApp.CreateSubKey("update");
            var zentavikSk = zentavikApp.OpenSubKey("update", true);
            zentavikSk.SetValue("version", zentavikVersion);

            return true;
        }

        /// <summary>
        /// Three results: the stored dataVersion, "0" when v1 exists without that value, or ""
        /// after creating v1 when it was absent. Nothing here writes dataVersion.
        /// </summary>
        public string getLocalCacheVersion()
        {
            var registryKey = Registry.LocalMachine.OpenSubKey("Software\\Zentavik\\v1");
            if (registryKey != null)
            {
                string dataVersion = (string) registryKey.GetValue("dataVersion");
                if (dataVersion != null)
                {
                    return dataVersion;
                }

                return "0";
            }

            Registry.LocalMachine.CreateSubKey("Software\\Zentavik\\v1");

            return "";
        }

        /// <summary>
        /// Maps an age to a class number: 6 gives 2, 12 gives 3, 16 gives 4, 18 gives 5, and any
        /// other age, such as 10, gives the default 1.
        /// </summary>
        public int getAgeClassByText(int ageText)
        {
            var category = 1;
            switch (ageText)
            {
                case 6:
                    category = 2;
                    break;
                case 12:
                    category = 3;
                    break;
                case 16:
                    category = 4;
                    break;
                case 18:
                    category = 5;
                    break;
            }

            return category;
        }

        /// <summary>
        /// AES with AesManaged defaults (CBC, PKCS7 padding) over the UTF-8 text. The output is
        /// padded to a whole number of 16-byte blocks, so 20 bytes of text encrypt to 32.
        /// </summary>
        private static byte[] EncryptStringToBytes_Aes(string plainText, byte[] Key, byte[] IV)
        {
            if (plainText == null || plainText.Length <= 0)
            {
                throw new ArgumentNullException("plainText");
            }

            if (Key == null || Key.Length == 0)
            {
                throw new ArgumentNullException("Key");
            }

            if (IV == null || IV.Length == 0)
            {
                throw new ArgumentNullException("IV");
            }

            byte[] encrypted;
            using (var aes = new AesManaged())
            {
                aes.Key = Key;
                aes.IV = IV;
                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                using (var msEncrypt = new MemoryStream())
                {
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (var swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }

                        // This must come after the writer's using block. Disposing the writer
                        // closes the CryptoStream, which writes the final padded block; reading
                        // the MemoryStream earlier would lose it.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            return encrypted;
        }

        /// <summary>
        /// Must use the same key and IV as EncryptStringToBytes_Aes. Wrong values or damaged input
        /// make the padding check fail with CryptographicException.
        /// </summary>
        private static string DecryptStringFromBytes_Aes(byte[] cipherText, byte[] Key, byte[] IV)
        {
            if (cipherText == null || cipherText.Length == 0)
            {
                throw new ArgumentNullException("cipherText");
            }

            if (Key == null || Key.Length == 0)
            {
                throw new ArgumentNullException("Key");
            }

            if (IV == null || IV.Length == 0)
            {
                throw new ArgumentNullException("IV");
            }

            string plaintext = null;
            using (var aes = new AesManaged())
            {
                aes.Key = Key;
                aes.IV = IV;
                var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using (var msDecrypt = new MemoryStream(cipherText))
                {
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (var srDecrypt = new StreamReader(csDecrypt))
                        {
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }

            return plaintext;
        }

        /// <summary>
        /// Records the installed .NET 4.x version in Instance.dotnetVersion, leaving it "" if the
        /// NDP v4 Full key is missing. A "Version" string takes priority; "Release" is used only
        /// when "Version" is absent.
        /// </summary>
        private static void Get45PlusFromRegistry()
        {
            // Thresholds are checked from highest to lowest, so the first match is the newest
            // version the release number reaches. Below the lowest threshold it returns "".
            string CheckFor45PlusVersion(int releaseKey)
            {
                if (releaseKey >= 528040)
                {
                    return "4.8";
                }

                if (releaseKey >= 461808)
                {
                    return "4.7.2";
                }

                if (releaseKey >= 461308)
                {
                    return "4.7.1";
                }

                if (releaseKey >= 460798)
                {
                    return "4.7";
                }

                if (releaseKey >= 394802)
                {
                    return "4.6.2";
                }

                if (releaseKey >= 394254)
                {
                    return "4.6.1";
                }

                if (releaseKey >= 393295)
                {
                    return "4.6";
                }

                if (releaseKey >= 379893)
                {
                    return "4.5.2";
                }

                if (releaseKey >= 378675)
                {
                    return "4.5.1";
                }

                if (releaseKey >= 378389)
                {
                    return "4.5";
                }

                return "";
            }

            using (var ndpKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
            {
                if (ndpKey == null)
                {
                    return;
                }

                if (ndpKey.GetValue("Version") != null)
                {
                    Instance.dotnetVersion = ndpKey.GetValue("Version").ToString();
                    return;
                }

                if (ndpKey.GetValue("Release") != null)
                {
                    // The (int) cast requires Release to be stored as a DWORD, otherwise it throws
                    // into the catch inside Instance.
                    Instance.dotnetVersion = CheckFor45PlusVersion((int) ndpKey.GetValue("Release"));
                }
            }
        }
    }

    /// <summary>
    /// Settings of one filtering profile. Properties with internal setters can be assigned only
    /// from within this assembly.
    /// </summary>
    public class Profile
    {
        public string blockMode { get; set; }
        public bool profileInit;
        public int age { get; set; }

        public string parentalControls { get; set; }

        public string blockCategory { get; set; }

        public System.Collections.Generic.List<string> categories { get; set; }

        public System.Collections.Generic.List<string> exclusions { get; set; }

        public System.Collections.Generic.List<string> allow { get; set; }

        public System.Collections.Generic.List<string> deny { get; set; }

        public System.Collections.Generic.List<string> words { get; set; }

        public System.Collections.Generic.List<uint> allowProcess { get; set; }
        public string login { get; set; }
        public string deviceName { get; internal set; }
        public string name { get; internal set; }
        public string profileSrc { get; internal set; }
        public bool logURL { get; internal set; }
        public bool logActivity { get; internal set; }
    }

    /// <summary>
    /// Pairs a batch of activity log entries with a string map of environment values so they can be
    /// sent together.
    /// </summary>
    public class OnlinePayload
    {
        public List<journalProccess> activityLog;
        public Dictionary<string, string> env;
    }
}

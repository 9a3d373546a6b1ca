/*
 * Caches one string result per URL in two layers: an in-memory dictionary and a SQLite table. Both
 * are keyed by the SHA-1 hex of the trimmed, lowercased URL, and the table also stores the hash of
 * the host. setItem writes both layers. getItem takes and removes a memory entry, and falls back
 * to the table when there is none. clearCache empties only memory, clearCacheDB deletes rows past
 * the expiry from ZentavikProperties, and clearByHost deletes one host's rows and empties memory.
 * Callers share one object through Instance, whose constructor opens the database file, or creates
 * it with its table and index.
 */
using System;
using System.Linq;

namespace zentavik
{
    /// <summary>
    /// URL result cache with two layers. The first is an in-memory dictionary whose entries are
    /// handed out once and then removed. The second is a SQLite table in %TEMP%\zentavik. Keys are
    /// SHA-1 hex of the trimmed, lowercased URL.
    /// </summary>
    public class ZentavikCache
    {

        /// <summary>
        /// Set on the first read of Instance and returned by every later read.
        /// </summary>
        private static ZentavikCache instance;
        /// <summary>
        /// Makes sure the zentavik folder exists and then opens the database. An existing file is
        /// only opened. A missing file is created, opened and given the table and the hostHash
        /// index. The exception from each step is logged and swallowed, so the constructor itself
        /// does not throw on these steps.
        /// </summary>
        public ZentavikCache()
        {
            ZentavikLogger.appINFO.Debug(
                "EticumСache INIT");
            // Example: with a temp folder of C:\Temp\ this gives
            // C:\Temp\zentavik\zentavikCacheCur1.sqlite. The plain concatenation works because
            // GetTempPath returns a path ending in a separator.
            string pathToTMP = System.IO.Path.GetTempPath() + @"zentavik\" + "zentavikCacheCur1.sqlite";
            this.baseName = pathToTMP;
            // CreateDirectory does nothing when the folder already exists, so it runs on every
            // construction.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetTempPath() + @"zentavik\");
            if (System.IO.File.Exists(pathToTMP))
            {
                try
                {
                    this.m_dbConnection = new System.Data.SQLite.SQLiteConnection("Data Source='" + pathToTMP + "';Version=3;");
                    this.m_dbConnection.Open();
                }
                catch (System.Exception ex)
                {
                    ZentavikLogger.appINFO.Info("SQLiteConnection m_dbConnection" + ex);
                }
            }
            else
            {
                // CreateFile makes an empty database file. The schema is added only in this
                // branch, so an existing file is expected to hold the table already.
                System.Data.SQLite.SQLiteConnection.CreateFile(pathToTMP);
                try
                {
                    this.m_dbConnection = new System.Data.SQLite.SQLiteConnection("Data Source='" + pathToTMP + "';Version=3;");
                    this.m_dbConnection.Open();
                }
                catch (System.Exception ex)
                {
                    ZentavikLogger.appINFO.Info("SQLiteConnection m_dbConnection" + ex);
                }
                // hash is the primary key, so each URL hash has at most one row. date has a
                // default, but setItem always supplies its own value.
                System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand("CREATE TABLE [eticumСache] ([hash] char(100)  PRIMARY KEY ,[hostHash] char(40) NOT NULL,[cache] char(100) NOT NULL,[date] datetime default current_timestamp); ", this.m_dbConnection);

                try
                {
                    command.ExecuteNonQuery();
                }
                catch (System.Exception ex)
                {
                    ZentavikLogger.appINFO.Info("CREATE ExecuteNonQuery" + ex);
                }
                // The index on hostHash serves the delete in clearByHost.
                command = new System.Data.SQLite.SQLiteCommand("CREATE INDEX \"hostHash\" ON \"eticumСache\" ( \"hostHash\");", this.m_dbConnection);
                try
                {
                    command.ExecuteNonQuery();
                }
                catch (System.Exception ex)
                {
                    ZentavikLogger.appINFO.Info("CREATE ExecuteNonQuery" + ex);
                }

            }



        }

        /// <summary>
        /// The finalizer closes the connection when the object is collected. Any exception from
        /// Close is logged rather than thrown.
        /// </summary>
        ~ZentavikCache()
        {
            try
            {
                this.m_dbConnection.Close();
            }
            catch (System.Exception ex)
            {
                ZentavikLogger.appINFO.Error("this.m_dbConnection.Close()" + ex);
            }
        }



        /// <summary>
        /// Trims, lowercases and hashes both url and urlHost, then stores content in memory unless
        /// that hash is already there, in which case the older value is kept. The insert or ignore
        /// likewise leaves an existing row's content and date unchanged. date is written as given,
        /// and clearCacheDB compares it with Unix seconds. Always returns true, even when the
        /// insert fails.
        /// </summary>
        public bool setItem(string url, string urlHost, string content, long date)
        {
            ZentavikLogger.appINFO.Debug(
                                    "EticumСache setItem " + url);
            url = url.Trim();
            url = url.ToLower();
            urlHost = urlHost.Trim();
            urlHost = urlHost.ToLower();
            string hashUrl = Hash(url);
            string hostHash = Hash(urlHost);
            if (!cacheDict.ContainsKey(hashUrl))
            {
                cacheDict.Add(hashUrl, content);
            }
            string sql = "insert or ignore into eticumСache ( hash, hostHash , cache,date) values ( @hashUrl ,@hostHash,@content,@unixTimestamp)";

            System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(sql, this.m_dbConnection);

            command.Parameters.AddWithValue("hashUrl", hashUrl);
            command.Parameters.AddWithValue("hostHash", hostHash);
            command.Parameters.AddWithValue("content", content);
            command.Parameters.AddWithValue("unixTimestamp", date);

            try
            {
                command.ExecuteNonQuery();
            }
            catch (System.Exception ex)
            {

                ZentavikLogger.appINFO.Error("insert ExecuteNonQuery" + ex);
            }
            command.Dispose();


            return true;
        }



        /// <summary>
        /// Empties only the memory layer; table rows remain and getItem still finds them.
        /// </summary>
        public bool clearCache()
        {
            ZentavikLogger.appINFO.Debug(
                                    "EticumСache clearCache cacheDict");
            cacheDict.Clear();
            return true;
        }

        /// <summary>
        /// Deletes rows whose date is older than now minus the expiry in seconds from
        /// getDBCacheExp. Example: now 1,700,000,000 and expiry 86,400 give tfinal 1,699,913,600,
        /// and every row with a smaller date is removed. tfinal is a long computed here, which is
        /// why it is concatenated into the SQL.
        /// </summary>
        public bool clearCacheDB()
        {
            ZentavikLogger.appINFO.Debug(
                                    "EticumСache clearCacheDB");

            // Seconds since the Unix epoch, the same unit setItem's date is compared in.
            long tnowts = (long)(System.DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            long tfinal = 0;
            long dbCacheExp = ZentavikProperties.Instance.getDBCacheExp();
            try
            {
                tfinal = tnowts - dbCacheExp;
            }
            catch (System.Exception ex)
            {
                ZentavikLogger.appINFO.Error(ex.Message);
            }

            string sql = "delete from eticumСache WHERE date < " + tfinal;
            System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(sql, this.m_dbConnection);

            try
            {
                command.ExecuteNonQuery();
            }
            catch (System.Exception ex)
            {
                ZentavikLogger.appINFO.Info("clearCache ExecuteNonQuery" + ex);
            }
            command.Dispose();
            return true;
        }



        /// <summary>
        /// The host is trimmed and lowercased as in setItem. The whole in-memory layer is cleared as
        /// well, not just this host.
        /// </summary>
        public bool clearByHost(string host)
        {
            ZentavikLogger.appINFO.Debug(
                                    "EticumСache clearByHost");
            ZentavikLogger.appINFO.Debug(
                                    host);
            // Only the hash reaches the query, so it matches the hostHash that setItem wrote for
            // the same normalised host.
            host = Hash(host.Trim().ToLower());
            string sql = "delete from eticumСache WHERE hostHash = @hostHash";
            ZentavikLogger.appINFO.Debug(
                                   sql);
            int deletedRows = 0;
            System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(sql, this.m_dbConnection);
            command.Parameters.AddWithValue("hostHash", host);

            // Memory is emptied before the delete runs, whether or not the delete then succeeds.
            cacheDict.Clear();
            try
            {
                // ExecuteNonQuery returns the number of deleted rows, which is only logged; the
                // method returns true either way.
                deletedRows = command.ExecuteNonQuery();

            }
            catch (System.Exception ex)
            {
                ZentavikLogger.appINFO.Debug("clearCache ExecuteNonQuery " + ex);
            }
            command.Dispose();
            ZentavikLogger.appINFO.Debug("clearCache del  " + deletedRows);
            return true;
        }

        /// <summary>
        /// Normalises url as setItem does. A memory hit is removed as it is returned, so the next
        /// call for that URL reads the table. On a table hit the stored content is returned. No
        /// row, or a query error, gives the empty string.
        /// </summary>
        public string getItem(string url, DateTime date)
        {
            ZentavikLogger.appINFO.Debug(
                                    "EticumСache getItem " + url);
            url = url.Trim();
            url = url.ToLower();
            string hashUrl = Hash(url);
            if (cacheDict.ContainsKey(hashUrl))
            {
                string res = cacheDict[hashUrl];
                cacheDict.Remove(hashUrl);

                return res;
            }


            url = url.Trim();
            url = url.ToLower();

            string sql = "select * from eticumСache WHERE hash = @hashUrl";

            ZentavikLogger.appINFO.Debug(
                                    sql);
            System.Data.SQLite.SQLiteDataReader reader = null;
            System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(sql, this.m_dbConnection);
            command.Parameters.AddWithValue("hashUrl", hashUrl);
            try
            {
                reader = command.ExecuteReader();
            }
            catch (System.Exception ex)
            {
                ZentavikLogger.appINFO.Error("getItem ExecuteNonQuery " + ex);
            }



            // With hash as the primary key at most one row comes back. GetString(2) reads the
            // third column, cache, following the CREATE TABLE order hash, hostHash, cache, date.
            if (reader != null && reader.HasRows)
            {
                string res = "";
                while (reader.Read())
                {
                    res = reader.GetString(2);
                }


                reader.Close();
                command.Dispose();
                ZentavikLogger.appINFO.Debug(
                                  "getItem cache " + res);
                return res;
            }
            if (reader != null)
            {
                reader.Close();
            }
            command.Dispose();
            return "";
        }


        /// <summary>
        /// The shared cache is built on first use, which is when the database file is opened or
        /// created.
        /// </summary>
        public static ZentavikCache Instance
        {

            get
            {
                if (instance == null)
                    instance = new ZentavikCache();
                return instance;
            }

        }
        /// <summary>
        /// Returns the SHA-1 of the UTF-8 bytes as 40 lowercase hex characters, two per byte from
        /// x2. It does no trimming or lowercasing itself, so callers normalise first.
        /// </summary>
        public static string Hash(string input)
        {
            using (var sha1 = new System.Security.Cryptography.SHA1Managed())
            {
                byte[] hash = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));

                return string.Join("", hash.Select(
                    b => b.ToString("x2")).ToArray());
            }
        }

        private string baseName = "";

        private System.Data.SQLite.SQLiteConnection m_dbConnection;

        /// <summary>
        /// Keyed by URL hash; entries arrive from setItem and leave through getItem, clearCache or
        /// clearByHost.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> cacheDict = new System.Collections.Generic.Dictionary<string, string>();

    }



}

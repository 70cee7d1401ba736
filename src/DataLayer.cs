/*
 * Routes SQL text to one of three backends picked at construction: a web service proxy, a SQLite
 * connector, or a SQL Server connection string run through SqlHelper. The first DataLayer built in
 * a process may run a one-time version check, kept in a static flag. That check creates the
 * database and loads the table, data and language scripts from a Dados folder when the database is
 * absent. It runs an update script when the stored version is older than the running product
 * version. The SQL Server Perform methods catch exceptions, log them through AccessUtils and
 * return QueryResult codes. CommonDBMethods adds static helpers for date text, column lookup and
 * MD5 hex hashing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Microsoft.ApplicationBlocks.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data;
using AccessUtils;
using System.Security.Cryptography;
using System.Configuration;
using System.Reflection;
using System.Web.Services;
using System.Security.Cryptography.X509Certificates;

namespace DataLayer
{
    /// <summary>
    /// Holds only static helpers and keeps no state, so the empty constructor is never needed to
    /// call them.
    /// </summary>
    public class CommonDBMethods
    {

        public CommonDBMethods()
        {
        }

        /// <summary>
        /// Gives the numeric form of a flag for building SQL text: true becomes 1 and false becomes
        /// 0.
        /// </summary>
        public static int BoolToInt(Boolean value)
        {
            if (value) return 1;

            return 0;
        }


        /// <summary>
        /// The sqlite flag picks between zero-padded and unpadded parts. For month 3, day 5 and
        /// 9:07:03 the SQLite branch writes "03-05 09:07:03", while the other branch writes "3-5
        /// 9:7:3".
        /// </summary>
        public static string DateTimeToString(bool sqlite, DateTime date)
        {
            string dateStr;

            if (sqlite)
            {
                // The padded fields give fixed widths, so the text sorts and compares in the same
                // order as the dates.
                dateStr = string.Format("{0}-{1}-{2} {3}:{4}:{5}",
                string.Format("{0:0000}", date.Year),
                string.Format("{0:00}", date.Month),
                string.Format("{0:00}", date.Day),
                string.Format("{0:00}", date.Hour),
                string.Format("{0:00}", date.Minute),
                string.Format("{0:00}", date.Second));

            }
            else
            {
                dateStr = string.Format("{0}-{1}-{2} {3}:{4}:{5}",
                date.Year,
                date.Month,
                date.Day,
                date.Hour,
                date.Minute,
                date.Second);

            }

            return dateStr;
        }
        /// <summary>
        /// This overload ignores any backend and adds milliseconds, using a 24-hour clock.
        /// </summary>
        public static string DateTimeToString(DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        public static string DateTimeToStringDate(DateTime date)
        {
            return date.ToString("yyyy-MM-dd");
        }
        /// <summary>
        /// Reads the local clock, not UTC, in the same millisecond format as the overload above.
        /// </summary>
        public static string DateTimeNowToString()
        {
            return System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }
        /// <summary>
        /// Drops the time of day and puts the day first, the reverse of DateTimeToStringDate.
        /// </summary>
        public static string DateTimeToStringDatePortuguese(DateTime time)
        {
            return time.Date.ToString("dd-MM-yyyy");
        }

        /// <summary>
        /// The table must not be null. Only the column collection is checked, so an empty table
        /// with the column still returns true.
        /// </summary>
        public static bool ContainColumn(string columnName, DataTable table)
        {
            DataColumnCollection columns = table.Columns;
            if (columns.Contains(columnName))
                return true;
            else return false;

        }

        /// <summary>
        /// The input is encoded with Encoding.Default, so the hash of non-ASCII text depends on the
        /// machine's default code page. The 16-byte digest always becomes 32 hex characters.
        /// </summary>
        public static string getMd5Hash(string input)
        {
            // Create a new instance of the MD5CryptoServiceProvider object.
            MD5 md5Hasher = MD5.Create();

            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hasher.ComputeHash(System.Text.Encoding.Default.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" writes two lowercase hex digits per byte, so a byte of value 10 becomes
                // "0a".
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        // Verify a hash against a string.
        public static bool verifyMd5Hash(string input, string hash)
        {
            // Hash the input.
            string hashOfInput = getMd5Hash(input);

            // Create a StringComparer an compare the hashes.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            // The ordinal ignore-case compare lets a stored uppercase hash match the lowercase
            // text from getMd5Hash.
            if (0 == comparer.Compare(hashOfInput, hash))
            {
                return true;
            }
            else
            {
                return false;
            }
        }


    }

    /// <summary>
    /// Each public query method checks the web service flag first, then the SQLite flag, and
    /// otherwise uses SQL Server with _sqlConnection.
    /// </summary>
    public class DataLayer
    {
        public enum QueryResult
        {
            SUCCESS = 0,
            /// <summary>
            /// RunScripts also returns ERROR - 1, which is -2, to tell a script that failed to load
            /// apart from one that failed to run.
            /// </summary>
            ERROR = -1,
        };

        /// <summary>
        /// Set only in SQL Server mode and by the parameterless constructor. GetDatabaseName parses
        /// it.
        /// </summary>
        private string _sqlConnection;
        /// <summary>
        /// Set only when accessByWebService is true. Its Url comes from wsIp.
        /// </summary>
        private global::DataLayer.wsAccess.AccessDataService _wsAccess;
        private bool _accessDoneByWS;
        private bool _accessDoneSQLite;
        /// <summary>
        /// Static, so it is shared by every instance in the process. Once it is true, no later
        /// constructor runs CheckDatabaseVersion, including after any caller passes
        /// ignoreCheckDatabase.
        /// </summary>
        private static bool alreadyCheckDatabase = false;

        /// <summary>
        /// Created only in SQLite mode and left null otherwise.
        /// </summary>
        SQLiteConnector sqliteConnector;

        /*Create a New Database*/
        public DataLayer(string sqlConnection, bool accessByWebService, string wsIp, bool UseSQLLite, bool ignoreCheckDatabase)
        {
            // If both accessByWebService and UseSQLLite are true, the web service wins and SQLite
            // is never set up.
            if (accessByWebService)
            {
                _accessDoneByWS = true;
                _accessDoneSQLite = false;
                _wsAccess = new wsAccess.AccessDataService();
                _wsAccess.Url = wsIp;
            }
            else if (UseSQLLite)
            {
                sqliteConnector = new SQLiteConnector(sqlConnection);
                _accessDoneSQLite = true;
                _accessDoneByWS = false;
            }
            else
            {
                _accessDoneByWS = false;
                _accessDoneSQLite = false;
                _sqlConnection = sqlConnection;               
            }

            if(ignoreCheckDatabase)
            {
                // Sets the shared flag for good, so this instance and all later ones skip the
                // version check.
                alreadyCheckDatabase = true;
            } 
            
                // Runs after the backend fields are set, because CheckDatabaseVersion sends its
                // queries through SelectQuery, InsertQuery and UpateQuery.
                if(!alreadyCheckDatabase)
                {
                    CheckDatabaseVersion();

                    alreadyCheckDatabase = true;
                }
            
        }

        /// <summary>
        /// Takes the second semicolon-separated segment and the text after its first '='. For "Data
        /// Source=srv;Initial Catalog=Shop" this gives "Shop", so the catalog key must come second.
        /// A string with fewer than two segments throws IndexOutOfRangeException.
        /// </summary>
        public string GetDatabaseName()
        {
            return _sqlConnection.Split(';')[1].Split('=')[1];
        }

        public Boolean CheckDatabaseExists()
        {
            // Queries the SQL Server catalog view sys.databases through SelectQuery, so the query
            // goes to whichever backend is active.
            DataTable table = SelectQuery(string.Format("SELECT database_id FROM sys.databases WHERE Name = '{0}'; ", GetDatabaseName()));
            if (!(table == null || table.Rows.Count <= 0))
                return true;

            return false;
        }

        /// <summary>
        /// Reads the first column of the first DBVersion row. It returns "" for a null or empty
        /// table, which CheckDatabaseVersion treats as needing an update.
        /// </summary>
        public string GetDatabaseVersion()
        {
            DataTable table = SelectQuery("SELECT * FROM DBVersion"); //from database
            if (!(table == null || table.Rows.Count <= 0))
                return table.Rows[0][0].ToString();

            return "";

        }
       

        /// <summary>
        /// Option 0 loads sql.sql, 1 loads data.sql, 2 loads the language data file and 3 loads
        /// update.sql. Any other value leaves scriptFile null, so the read below throws, and the
        /// method logs the error and returns -2.
        /// </summary>
        public int RunScripts(int option)
        {
            string path = "./"; //If no config get from current file path

            if(ConfigurationManager.AppSettings["pathToExe"] != null && ConfigurationManager.AppSettings["pathToExe"].ToString() != "")
            {
                // Keeps the folder part of the configured executable path, up to its last
                // backslash. For example, "D:\App\prog.exe" gives "D:\App".
                path = ConfigurationManager.AppSettings["pathToExe"].ToString().Substring(0, ConfigurationManager.AppSettings["pathToExe"].ToString().LastIndexOf("\\"));
            }

            FileInfo scriptFile = null;
            string script = string.Empty;

            if (option == 0)
            {
                scriptFile = new FileInfo(path + "\\Dados\\sql.sql");
            }
            else if (option == 1)
            {
                scriptFile = new FileInfo(path + "\\Dados\\data.sql");
            }
            else if (option == 2)
            {
                scriptFile = new FileInfo(path + "\\Dados\\PT_data.sql");

                if (ConfigurationManager.AppSettings["language"] != null && ConfigurationManager.AppSettings["language"].ToString() != "")
                {
                    // The language setting becomes the file prefix, so "EN" loads EN_data.sql.
                    // Without the setting, PT_data.sql is used.
                    scriptFile = new FileInfo(string.Format(path + "\\Dados\\{0}_data.sql", ConfigurationManager.AppSettings["language"].ToString()));
                }
                else
                {
                    scriptFile = new FileInfo(path + "\\Dados\\PT_data.sql");
                }
            }
            else if (option == 3)
            {
                scriptFile = new FileInfo(path + "\\Dados\\update.sql");
            }

            try
            {
                // Reads the script as Windows code page 1252 text.
                using (StreamReader reader = new StreamReader(scriptFile.FullName, Encoding.GetEncoding(1252)))
                {
                    script = reader.ReadToEnd();
                }

                // The DB_NAME placeholder is replaced with the parsed database name. Only when it
                // is absent is a leading "USE " header cut away up to the first "IF". If there is
                // no "IF", IndexOf gives -1 and Remove throws, which the catch turns into -2.
                if (script.Contains("DB_NAME"))
                {
                    script = script.Replace("DB_NAME", GetDatabaseName());
                }
                else if (script.StartsWith("USE "))
                {
                    script = script.Remove(0, script.IndexOf("IF"));
                }
            }
            catch (Exception e)
            {
                AccessUtils.AccessUtils.Log.Error("Cannot load Update Script!! ", e);
                return (int)QueryResult.ERROR - 1;
            }

            try
            {
                // The whole file goes through InsertQuery as one batch. A negative result or an
                // exception gives -1.
                if (InsertQuery(script) < 0)
                    return (int)QueryResult.ERROR;
            }
            catch (Exception e)
            {
                AccessUtils.AccessUtils.Log.Error("Error Updating DataBase!", e);
                return (int)QueryResult.ERROR;
            }

            return (int)QueryResult.SUCCESS;
        }

        /// <summary>
        /// Never throws to the constructor: every failure is logged and the database is left as it
        /// was.
        /// </summary>
        public void CheckDatabaseVersion()
        {
            try
            {
                AccessUtils.AccessUtils.Log.Debug("CheckDatabaseVersion ");

                bool databaseExists = CheckDatabaseExists();

                AccessUtils.AccessUtils.Log.Debug("databaseExists: " + databaseExists);

                // "-1" means the product version is unknown. In that case only a placeholder or
                // empty database version triggers an update.
                string currentVersion = "-1";
                if (ConfigurationManager.AppSettings["pathToExe"] != null && ConfigurationManager.AppSettings["pathToExe"].ToString() != "")
                {
                    // Get Version On Another File;
                    FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(ConfigurationManager.AppSettings["pathToExe"].ToString());
                    // With pathToExe set, the version comes from that file's ProductVersion.
                    // Otherwise it comes from the entry assembly's version.
                    currentVersion = myFileVersionInfo.ProductVersion;
                }
                else
                {
                    // Current File Version
                    currentVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
                }

                AccessUtils.AccessUtils.Log.Debug("currentVersion: " + currentVersion);

                if (databaseExists)
                {
                    string databaseVersion = GetDatabaseVersion();

                    AccessUtils.AccessUtils.Log.Debug("databaseVersion: " + databaseVersion);

                    bool needToUpdate = false;

                    // "VERSION_NUMBER" or an empty value means no real version was ever stamped,
                    // so update.sql runs without comparing versions.
                    if (databaseVersion == "VERSION_NUMBER" || databaseVersion == "")
                    {
                        needToUpdate = true; //if has update script!
                    }
                    else if (currentVersion != "-1") //Cant pass version by constant, because show the product version!
                    {

                        try
                        {
                            string[] versionNumber = currentVersion.Split('.');
                            long versionScript = int.Parse(versionNumber[0]) * 10000000 + int.Parse(versionNumber[1]) * 10000 + int.Parse(versionNumber[2]);
                            string[] databaseVersionNumber = databaseVersion.ToString().Split('.');
                            long versionDatabase = int.Parse(databaseVersionNumber[0]) * 10000000 + int.Parse(databaseVersionNumber[1]) * 10000 + int.Parse(databaseVersionNumber[2]);

                            if (versionScript > versionDatabase)
                            {

                                needToUpdate = true;
                            }
                        }
                        catch (Exception er)
                        {
                            AccessUtils.AccessUtils.Log.Error(er.Message, er);
                        }

                    }

                    if (needToUpdate)
                    {
                        AccessUtils.AccessUtils.Log.Debug("needToUpdate");

                        // The version is stamped only after the update script succeeds, so a
                        // failed update is tried again the next time the process starts.
                        if (RunScripts(3) == (int)QueryResult.SUCCESS)
                        {
                            AccessUtils.AccessUtils.Log.Debug("success run update script");

                            // Has no WHERE clause, so every DBVersion row gets the current
                            // version.
                            UpateQuery(string.Format("UPDATE DBVersion SET version = '{0}' ", currentVersion));
                        }
                    }
                }
                else
                {
                    // Each step runs only if the one before returned a non-negative result: create
                    // database, schema (0), data (1), language data (2). The version is stamped
                    // only after all four succeed.
                    if (InsertQuery(string.Format("IF NOT EXISTS(SELECT * FROM sys.databases WHERE name = '{0}') CREATE DATABASE {0}; ", GetDatabaseName())) >= 0)
                    {
                        AccessUtils.AccessUtils.Log.Debug("success CreateDatabase");

                        if (RunScripts(0) >= 0)
                        {
                            AccessUtils.AccessUtils.Log.Debug("success create tables");

                            if (RunScripts(1) >= 0)
                            {
                                AccessUtils.AccessUtils.Log.Debug("success insert data");

                                if (RunScripts(2) >= 0)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("success insert country data");
                                    UpateQuery(string.Format("UPDATE DBVersion SET version = '{0}' ", currentVersion));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Logs with an empty message, so the exception itself carries the only detail.
                AccessUtils.AccessUtils.Log.Error("", err);
            }
        }

        /// <summary>
        /// Check if the database is used as SQLite
        /// </summary>
        public bool SQLite
        {
            get { return _accessDoneSQLite; }
        }

        /// <summary>
        /// Leaves both flags false, so the instance uses SQL Server. It never runs the version
        /// check. A missing "MyDbConnSQLServer" entry makes the indexer return null, so ToString
        /// throws, the error is logged as Fatal and _sqlConnection stays null.
        /// </summary>
        public DataLayer()
        {
            try
            {
                _sqlConnection =System.Configuration.ConfigurationManager.ConnectionStrings["MyDbConnSQLServer"].ToString();
             
            }
            catch (Exception e)
            {
                AccessUtils.AccessUtils.Log.Fatal("Error constructing empty DataLayer!!!", e);
            }
        }

        /// <summary>
        /// Any exception from the web service or the local save is logged and returned as -1.
        /// </summary>
        public int SaveEmployeePicture(byte[] picture, string strFileName, string picturesLocation)
        {
            try
            {
                if (_accessDoneByWS)
                {
                    return _wsAccess.SaveEmployeePicture(picture, strFileName, picturesLocation);
                }
                else
                {
                    return SaveEmployeePictureLocal(picture, strFileName, picturesLocation);
                }
            }
            catch (Exception e)
            {
                AccessUtils.AccessUtils.Log.Error("saveEmployeePicture !", e);
                return (int)QueryResult.ERROR;
            }

        }

        /// <summary>
        /// Returns the first table of the result, or null when the backend gives no DataSet or one
        /// with no tables.
        /// </summary>
        public DataTable SelectQuery(string query)
        {
            DataSet ds = new DataSet();
            if (_accessDoneByWS)
            {
                ds = _wsAccess.SelectQuery(query);
            }
            else
            {
                if (_accessDoneSQLite)
                {
                    ds = sqliteConnector.GetFromSQLiteDB(query);
                }
                else
                {
                    ds = PerformSelectQuery(query);
                }
            }

            if (ds == null)
                return null;

            if (ds.Tables.Count == 0)
                return null;

            return ds.Tables[0];
        }

        /// <summary>
        /// The SQL Server path returns 0 or -1. Web service and SQLite results are passed back
        /// unchanged.
        /// </summary>
        public int InsertQuery(string query)
        {
            if (_accessDoneByWS)
            {
                return _wsAccess.InsertQuery(query);
            }
            else
            {
                if (_accessDoneSQLite)
                {
                    return sqliteConnector.addUpdateSQLiteDB(query);
                }
                else
                {
                    return PerformInsertQuery(query);
                }
            }
        }

        /// <summary>
        /// Has no SQLite branch, so outside web service mode the object is always cast to
        /// SqlCommand and run.
        /// </summary>
        public int InsertCommandQuery(object sqlCommand)
        {
            if (_accessDoneByWS)
            {
                return _wsAccess.InsertCommandQuery(sqlCommand);
            }
            else
            {
                return PerformInsertCommandQuery(sqlCommand);
            }
        }

        /// <summary>
        /// On SQL Server it returns the caller's primaryKey on success and "-1" on failure. The
        /// SQLite branch returns the connector's integer result as text instead of the key.
        /// </summary>
        public string InsertQuery(string query, string primaryKey)
        {
            if (_accessDoneByWS)
            {
                return _wsAccess.InsertQueryPK(query, primaryKey).ToString();
            }
            else
            {
                if (_accessDoneSQLite)
                {
                    return sqliteConnector.addUpdateSQLiteDB(query).ToString();
                }
                else
                {
                    return PerformInsertQuery(query, primaryKey);
                }
            }
        }

        /// <summary>
        /// Follows the same routing as InsertQuery. Only the SQL Server method and its log message
        /// differ.
        /// </summary>
        public int DeleteQuery(string query)
        {
            if (_accessDoneByWS)
            {
                return _wsAccess.DeleteQuery(query);
            }
            else
            {
                if (_accessDoneSQLite)
                {
                    return sqliteConnector.addUpdateSQLiteDB(query);
                }
                else
                {
                    return PerformDeleteQuery(query);
                }
            }
        }

        /// <summary>
        /// Follows the same routing. CheckDatabaseVersion uses it to stamp DBVersion.
        /// </summary>
        public int UpateQuery(string query)
        {
            if (_accessDoneByWS)
            {
                return _wsAccess.UpateQuery(query);
            }
            else
            {
                if (_accessDoneSQLite)
                {
                    return sqliteConnector.addUpdateSQLiteDB(query);
                }
                else
                {
                    return PerformUpateQuery(query);
                }
            }
        }

        /*****************************************
         * Employee                              *
         * **************************************/


        private int SaveEmployeePictureLocal(byte[] picture, string strFileName, string picturesLocation)
        {
            // Creates the pictures folder on first use, so callers need not create it first.
            if (!Directory.Exists(picturesLocation))
            {
                Directory.CreateDirectory(picturesLocation);
            }

            string strPath = Path.Combine(picturesLocation, strFileName);

            // Both paths are made absolute, and the base gets exactly one trailing separator. A
            // name such as "..\a.jpg" that resolves outside the folder returns -1 before anything
            // is written. The trailing separator also stops a sibling like "pics2" from matching
            // "pics".
            string baseFullPath = Path.GetFullPath(picturesLocation).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string targetFullPath = Path.GetFullPath(strPath);
            if (!targetFullPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
            {
                AccessUtils.AccessUtils.Log.Error("Picture file name is outside the pictures location: " + strFileName);
                return (int)QueryResult.ERROR;
            }

            // Bytes that are not a valid image make the Bitmap constructor throw.
            // SaveEmployeePicture catches this and returns -1.
            using (Bitmap bmp = Bytes2Bitmap(picture))
            {
                bmp.Save(strPath);
            }

            return (int)QueryResult.SUCCESS;
        }


        /// <summary>
        /// Always writes through ExecuteNonQuery to SQL Server, whichever backend is active.
        /// Failures are only logged, so the caller gets no result.
        /// </summary>
        public void savePictureToDatabase(string filename, byte[] picture, string idVisitors)
        {

            // 1: Generate new UID for DB
            string myId = Guid.NewGuid().ToString();

            string insertSql =
                 "INSERT INTO VisitorsPicture (idVisitorsPictures, [idVisitors],[imageName],[imageBytes])"
                 + " VALUES (@idVisitorsPictures, @idVisitors, @imageName, @imageBytes)";

            /*2- Perform insert*/
            try
            {
                // The size is set to the array length, so the whole image is sent. A null picture
                // throws here and is caught below.
                SqlParameter imageParameter = new SqlParameter("@imageBytes", SqlDbType.VarBinary, picture.Length);
                imageParameter.Value = picture;

                using (SqlCommand command = new SqlCommand(insertSql))
                {
                    command.Parameters.AddWithValue("@idVisitorsPictures", myId);
                    // A null id or file name is stored as an empty string rather than DBNull.
                    command.Parameters.AddWithValue("@idVisitors", idVisitors ?? string.Empty);
                    command.Parameters.AddWithValue("@imageName", filename ?? string.Empty);
                    command.Parameters.Add(imageParameter);
                    ExecuteNonQuery(command);
                }

            }
            catch (Exception e)
            {
                AccessUtils.AccessUtils.Log.Info(insertSql);
                AccessUtils.AccessUtils.Log.Error("Error add new absences!", e);
            }
        }

        /// <summary>
        /// Returns the new GUID text when the insert runs, even if it reports 0 rows, and "-1"
        /// otherwise.
        /// </summary>
        public string SaveLprPicture(string filename, byte[] picture, string plate, string idDevices)
        {
            // 1: Generate new UID for DB
            string myId = Guid.NewGuid().ToString();

            string insertSql =
                 "INSERT INTO LprInfoReceived (idLprInfoReceived, [date], [plate], [imageName], [imageBytes], idDevices)"
                 + " VALUES (@idLprInfoReceived, @date, @plate, @imageName, @imageBytes, @idDevices)";

            /*2- Perform insert*/
            int count = 0;

            try
            {

                SqlParameter imageParameter = new SqlParameter("@imageBytes", SqlDbType.VarBinary, picture.Length);
                imageParameter.Value = picture;

                using (SqlCommand command = new SqlCommand(insertSql))
                {
                    command.Parameters.AddWithValue("@idLprInfoReceived", myId);
                    // Stores the local time as text in "yyyy-MM-dd HH:mm:ss.fff" form, not as a
                    // DateTime parameter.
                    command.Parameters.AddWithValue("@date", CommonDBMethods.DateTimeToString(DateTime.Now));
                    command.Parameters.AddWithValue("@plate", plate ?? string.Empty);
                    command.Parameters.AddWithValue("@imageName", filename ?? string.Empty);
                    command.Parameters.Add(imageParameter);
                    command.Parameters.AddWithValue("@idDevices", idDevices ?? string.Empty);
                    // ExecuteNonQuery returns -1 on its own errors, so the count >= 0 test below
                    // catches them even though nothing reaches this catch.
                    count = ExecuteNonQuery(command);
                }

            }
            catch (Exception e)
            {
                count = -1;
                AccessUtils.AccessUtils.Log.Info(insertSql);
                AccessUtils.AccessUtils.Log.Error("Error add new absences!", e);
            }

            if (count >= 0)
                return myId;


            return "-1";
        }
        /// <summary>
        /// Returns null both on error and when no tables come back, after logging the query text.
        /// SelectQuery checks for null as well.
        /// </summary>
        public DataSet PerformSelectQuery(string query)
        {
            DataSet ds = new DataSet();
            try
            {
                using (SqlConnection connection = new SqlConnection(_sqlConnection))
                {
                    ds = SqlHelper.ExecuteDataset(connection, CommandType.Text, query);
                }
                if (ds.Tables.Count == 0)
                    return null;

                return ds;
            }
            catch (Exception e)
            {
                AccessUtils.AccessUtils.Log.Info(query);
                AccessUtils.AccessUtils.Log.Error("Error executing select query!! ", e);
            }

            return null;
        }

        /// <summary>
        /// Runs the command on whatever connection it already carries, since none is opened here.
        /// Unlike the string methods, success needs at least one affected row.
        /// </summary>
        private int PerformInsertCommandQuery(object sqlCommand)
        {
            SqlCommand comm = null;
            try
            {
                // Passing an object that is not a SqlCommand throws here and returns -1, with
                // nothing logged for the command text.
                comm = (SqlCommand)sqlCommand;

                if (comm.ExecuteNonQuery() > 0)
                    return (int)QueryResult.SUCCESS;

                return (int)QueryResult.ERROR;
            }
            catch (Exception e)
            {
                if (comm != null)
                    AccessUtils.AccessUtils.Log.Info(comm.CommandText);

                AccessUtils.AccessUtils.Log.Error("Error executing insert command Query!! ", e);

                return (int)QueryResult.ERROR;
            }
        }

        /// <summary>
        /// Any non-negative count, including 0 rows, counts as success.
        /// </summary>
        public int PerformInsertQuery(string query)
        {
            try
            {
                int lRes = 0;

                using (SqlConnection connection = new SqlConnection(_sqlConnection))
                {
                    lRes = SqlHelper.ExecuteNonQuery(connection, CommandType.Text, query);
                }

                if (lRes >= 0)
                {
                    return (int)QueryResult.SUCCESS;
                }
            }
            catch (Exception e)
            {
                AccessUtils.AccessUtils.Log.Info(query);
                AccessUtils.AccessUtils.Log.Error("Error executing insert Query!! ", e);
            }

            return (int)QueryResult.ERROR;
        }

        public string PerformInsertQuery(string query, string primaryKey)
        {
            string pkResult = "-1"; //QueryResult.ERROR = -1
            try
            {
                int lRes = 0;

                using (SqlConnection lConn = new SqlConnection(_sqlConnection))
                {
                    lRes= SqlHelper.ExecuteNonQuery(lConn, CommandType.Text, query);

                    // Returns from inside the using block, so the connection is still disposed.
                    // The key is echoed back, not read from the database.
                    return lRes >= 0 ? primaryKey : pkResult;
                }


            }
            catch (Exception e)
            {
                AccessUtils.AccessUtils.Log.Info(query);
                AccessUtils.AccessUtils.Log.Info(primaryKey);
                AccessUtils.AccessUtils.Log.Error("Error executing insert query with primary key request : " + primaryKey, e);

                // Logs the query and key separately before returning "-1", so a failed insert can
                // be traced.
                return pkResult;
            }
        }

        /// <summary>
        /// Same pattern as PerformInsertQuery: a non-negative row count maps to SUCCESS and an
        /// exception is logged as ERROR.
        /// </summary>
        public int PerformDeleteQuery(string query)
        {
            try
            {
                int lRes = 0;

                using (SqlConnection connection = new SqlConnection(_sqlConnection))
                {
                    lRes = SqlHelper.ExecuteNonQuery(connection, CommandType.Text, query);
                }

                if (lRes >= 0)
                {
                    return (int)QueryResult.SUCCESS;
                }
            }
            catch (Exception e)
            {
                AccessUtils.AccessUtils.Log.Info(query);
                AccessUtils.AccessUtils.Log.Error("Error executing delete Query!! ", e);
            }

            return (int)QueryResult.ERROR;
        }

        /// <summary>
        /// The body matches PerformDeleteQuery; only the log message differs.
        /// </summary>
        public int PerformUpateQuery(string query)
        {
            try
            {
                int lRes = 0;

                using (SqlConnection connection = new SqlConnection(_sqlConnection))
                {
                    lRes = SqlHelper.ExecuteNonQuery(connection, CommandType.Text, query);
                }

                if (lRes >= 0)
                {
                    return (int)QueryResult.SUCCESS;
                }
            }
            catch (Exception e)
            {
                AccessUtils.AccessUtils.Log.Info(query);
                AccessUtils.AccessUtils.Log.Error("Error executing update Query!! ", e);
            }

            return (int)QueryResult.ERROR;
        }


        /// <summary>
        /// Opens a new connection for each call and attaches it to the caller's command. After
        /// return the command still points at a disposed connection. The result is the row count,
        /// or -1 after logging an exception.
        /// </summary>
        public int ExecuteNonQuery(SqlCommand command)
        {
            int rowsAffected = 0;
            try
            {
                using (SqlConnection connection = new SqlConnection(_sqlConnection))
                {
                    connection.Open();

                    command.Connection = connection;

                    rowsAffected = command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                rowsAffected = -1;
                AccessUtils.AccessUtils.Log.Error("ExecuteNonQuery: " + e.Message, e);
            }

            return rowsAffected;
        }



        /// <summary>
        /// The stream is left open because a GDI+ Bitmap needs its source stream for as long as the
        /// bitmap lives.
        /// </summary>
        private Bitmap Bytes2Bitmap(byte[] bytes)
        {
            MemoryStream ms = new MemoryStream(bytes);

            return new Bitmap(ms);
        }

        /// <summary>
        /// Always encodes as uncompressed BMP, whatever format the bitmap was first loaded from.
        /// </summary>
        private byte[] Bitmap2Bytes(Bitmap bmp)
        {
            MemoryStream ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);

            return ms.ToArray();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using System.Text;
using System.Configuration;
using System.Threading;

namespace mVideoEncoderService
{
    /// <summary>
    /// Holds the planned recordings. With useCache off, every query goes straight to the schedule
    /// table. With it on, a background thread reloads a window of rows every cacheSize seconds, and
    /// rows move from cache to capturing once their capture starts.
    /// </summary>
    class ScheduleTableAdapter
    {
        // OnWarning delegate and event
        public delegate void OnWarningDelegate(string message, ErrorCodes code, String stackTrace);
        public event OnWarningDelegate OnWarning;

        /// <summary>
        /// Int32.Parse throws while the object is being constructed if the setting is missing or
        /// not a number.
        /// </summary>
        private int changeChannelBeforeCapture = Int32.Parse(ConfigurationManager.AppSettings["changeChannelBeforeCapture"]);
        private int cacheSize = Int32.Parse(ConfigurationManager.AppSettings["cacheSize"]);
        private bool useCache = Convert.ToBoolean(ConfigurationManager.AppSettings["useCache"]);
        
        /// <summary>
        /// cache and capturing are only ever written under lockCache, apart from
        /// ShouldStopCapturing, which reads and prunes capturing without taking the lock.
        /// </summary>
        private List<Scheduler> cache = null;
        private List<Scheduler> capturing = null;
        private object lockCache = new object();

        private ManualResetEvent eQuit = null;
        private Thread dbThread = null;

        /// <summary>
        /// This connection is never opened here. Each query opens its own connection from
        /// dbConnectionString, and this one is only closed again in Close.
        /// </summary>
        private MySqlConnection db = new MySqlConnection();
        private string dbConnectionString = string.Empty;

        public ScheduleTableAdapter()
        {
            cache = new List<Scheduler>();
            capturing = new List<Scheduler>();
            System.Collections.Specialized.NameValueCollection appSettings = ConfigurationManager.AppSettings;
            // The values are pasted into the string as they are, so a value containing a semicolon
            // would add or change connection options.
            dbConnectionString = "SERVER=" + appSettings["db_server"] + ";" +
                                 "PORT=" + appSettings["db_port"] + ";" +
                                 "DATABASE=" + appSettings["db_database"] + ";" +
                                 "USER=" + appSettings["db_user"] + ";" +
                                 "PASSWORD=" + appSettings["db_pass"];
        }

        /// <summary>
        /// Builds one row into a Scheduler, testing each column by position and reading it by name,
        /// so every query selects all the columns of schedule. A row that cannot be read gives null.
        /// </summary>
        private Scheduler retrieveRow(MySqlDataReader row)
        {
            Scheduler scheduleLine = new Scheduler();
            try
            {
                // The DBNull fallbacks are -1 for ids and numbers, MinValue for date and length,
                // "" for text and NotSet for the status.
                scheduleLine.scheduleId = (row.GetValue(0) == DBNull.Value) ? -1 : row.GetInt32("schedule_id");
                scheduleLine.date = (row.GetValue(1) == DBNull.Value) ? DateTime.MinValue : row.GetDateTime("date");
                scheduleLine.length = (row.GetValue(2) == DBNull.Value) ? TimeSpan.MinValue : row.GetTimeSpan("length");
                scheduleLine.title = (row.GetValue(3) == DBNull.Value) ? "" : row.GetString("title");
                scheduleLine.description = (row.GetValue(4) == DBNull.Value) ? "" : row.GetString("description");
                scheduleLine.channelNumber = (row.GetValue(5) == DBNull.Value) ? -1 : row.GetInt32("channel_number");
                scheduleLine.channelGroup = (row.GetValue(6) == DBNull.Value) ? -1 : row.GetInt32("channel_group_id");
                scheduleLine.channelTypeId = (row.GetValue(7) == DBNull.Value) ? -1 : row.GetInt32("channel_type_id");
                // Relies on ScheduleStatus accepting an explicit conversion from a string.
                scheduleLine.captureStatus = (row.GetValue(8) == DBNull.Value) ? ScheduleStatus.NotSet : (ScheduleStatus)row.GetString("capture_status");
                scheduleLine.captureFileName = (row.GetValue(9) == DBNull.Value) ? "" : row.GetString("capture_filename");
                scheduleLine.session = (row.GetValue(10) == DBNull.Value) ? -1 : row.GetInt32("session");
            }
            catch (Exception e)
            {
                // A half-filled row is not returned, so callers skip it.
                OnWarning("147> There was a problem with the database.", ErrorCodes.DatabaseError, e.StackTrace);
                return null;
            }
            return scheduleLine;
        }


        /**
         *  Called from timer, after server start and on demand. 
         *  Returns the list of schedules that we should start capturing.
         */
        public List<Scheduler> ShouldStartCapturing()
        {
            // On a failed query this stays empty, so the caller gets an empty list and never null.
            List<Scheduler> result = new List<Scheduler>();
            string date1;
            string date2;
            string query;
            

            if (!useCache)
            {
                try
                {
                    /*
                     * Date1 = now
                     * Date2 = now + timespan (channelChangeBeforeCapture)
                    */
                    date1 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // The window runs from now to changeChannelBeforeCapture seconds ahead. A row
                    // qualifies if it starts by the end of the window and has not ended before
                    // now. For example, with a setting of 30 at 12:00:00, a 'Waiting' row dated
                    // 12:00:20 is returned.
                    date2 = DateTime.Now.Add(new TimeSpan(0,0,this.changeChannelBeforeCapture)).ToString("yyyy-MM-dd HH:mm:ss");
                    // The date parameters are passed as local-time strings, so the database values
                    // are compared as local time.
                    query = "select * from schedule where date <= @date2 and addtime(date, length) >= @date1 and capture_status = 'Waiting' order by date, schedule_id";

                    // create new server connection and execute
                    using(MySqlConnection db = new MySqlConnection(dbConnectionString)) {
                        db.Open();

                        using(MySqlCommand cmd = new MySqlCommand(query, db)) {
                            cmd.Parameters.AddWithValue("@date1", date1);
                            cmd.Parameters.AddWithValue("@date2", date2);
                            using(MySqlDataReader rows = cmd.ExecuteReader()) {

                                // get all the listing from database
                                while (rows.Read()) {
                                    Scheduler row = retrieveRow(rows);
                                    if (row != null) result.Add(row);
                                }

                                // close reader
                                rows.Close();
                            }
                        }
                        // close connection
                        db.Close();
                    }
                }
                catch (Exception e)
                {
                    OnWarning("<<<203. There was a problem fetching the schedule from the database.", ErrorCodes.DatabaseError, e.StackTrace);
                }                
            }
            else
            {
                // Same window test as the database query, applied to the cached rows. Rows already
                // moved to capturing are not in cache, so they are not returned again.
                lock(lockCache) {
                    try {
                        DateTime d1 = DateTime.Now;
                        DateTime d2 = DateTime.Now.Add(new TimeSpan(0,0,this.changeChannelBeforeCapture));
                        // FindAll hands back a new list, so the caller can use it outside the
                        // lock.
                        return cache.FindAll(        delegate(Scheduler sch)
                            {
                                return (sch.date <= d2 && sch.date.Add(sch.length) >= d1 && sch.captureStatus == ScheduleStatus.Waiting);
                            });
                    }
                    catch (Exception e) {
                        OnWarning("<<<149. There was a problem fetching the schedule from cache.", ErrorCodes.DatabaseError, e.StackTrace);
                    }
                }
            }

            return result;
        }

        /**
         *  Called from timer, after server start and on demand. 
         *  Returns the list of schedules that we should stop capturing.
         */
        public List<Scheduler> ShouldStopCapturing()
        {
            // On a failed query this stays empty, so the caller gets an empty list and never null.
            List<Scheduler> result = new List<Scheduler>();
            if (!useCache)
            {
                try
                {
                    string date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // Returns only rows with status 'Capturing' whose end time, date plus length,
                    // is already in the past.
                    string query = "select * from schedule where addtime(date, length) < @date and capture_status = 'Capturing' order by date, schedule_id";

                    // create new server connection and execute
                    using(MySqlConnection db = new MySqlConnection(dbConnectionString)) {
                        db.Open();

                        using(MySqlCommand cmd = new MySqlCommand(query, db)) {
                            cmd.Parameters.AddWithValue("@date", date);
                            using(MySqlDataReader rows = cmd.ExecuteReader()) {

                                // get all the listing from database
                                while (rows.Read()) {
                                    Scheduler row = retrieveRow(rows);
                                    if (row != null) result.Add(row);
                                }

                                // close reader
                                rows.Close();
                            }
                        }

                        // close connection
                        db.Close();
                    }
                }
                catch (Exception e)
                {
                    OnWarning("<<<177. There was a problem fetching the schedule from cache.", ErrorCodes.DatabaseError, e.StackTrace);
                }
            }
            else
            {
                try
                {
                    // One reading of the clock serves both predicates, so every row removed from
                    // capturing is returned.
                    DateTime now = DateTime.Now;
                    result = capturing.FindAll(
                        delegate(Scheduler sch)
                        {
                            return (sch.date.Add(sch.length) < now);
                        });

                    // Removing the expired rows means each one is reported only once while the
                    // cache is in use.
                    capturing.RemoveAll(
                        delegate(Scheduler sch)
                        {
                            return (sch.date.Add(sch.length) < now);
                        });
                }
                catch (Exception e)
                {
                    OnWarning("<<<169. There was a problem fetching the schedule from cache.", ErrorCodes.DatabaseError, e.StackTrace);
                }

                    return result;
            }

            return result;
        }

        /**
         *  Fetches the next cacheSize seconds of rows that are not in the cache yet
         *  cache is updated after cacheSize seconds
         */
        
        private void cacheUpdate()
        {
            try
            {
                /*
                 * Date1 = now
                 * Date2 = now + timespan (cacheSize)
                 */
                string date1 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // With a cacheSize of 300 at 12:00:00, the window is 12:00:00 to 12:05:00, and the
                // thread refreshes it every 300 seconds, so the windows meet without a gap.
                string date2 = DateTime.Now.Add(new TimeSpan(0, 0, this.cacheSize)).ToString("yyyy-MM-dd HH:mm:ss");
                
                // The lock is held through the whole query, so ShouldStartCapturing and
                // StartCapture wait for the reload to finish.
                lock (lockCache)
                {
                    // clear cache
                    cache.Clear();

                    // fetch new
                    string query = "select * from schedule where " +
                                   "(date >= @date1 and date <= @date2) " + // first option in the middle
                                   "or (addtime(date, length) >= @date1 and addtime(date, length) <= @date2) "  +// or in the end
                                   " or (date < @date1 and addtime(date, length) > @date2) " +// or for sure
                                   "order by date, schedule_id";

                    // open new connection and fetch
                    using(MySqlConnection db = new MySqlConnection(dbConnectionString)) {
                        db.Open();

                        using(MySqlCommand cmd = new MySqlCommand(query, db)) {
                            cmd.Parameters.AddWithValue("@date1", date1);
                            cmd.Parameters.AddWithValue("@date2", date2);
                            using(MySqlDataReader rows = cmd.ExecuteReader()) {

                                // get all the listing from database
                                while (rows.Read())
                                {
                                    Scheduler row = retrieveRow(rows);
                                    if (row != null) cache.Add(row);
                                }


                                // close reader
                                rows.Close();
                            }
                        }
                        // close connection
                        db.Close();
                    }
                }

            }
            catch (Exception e)
            {
                OnWarning("There was a problem fetching the rows from the database. ", ErrorCodes.DatabaseError, e.StackTrace);
            }
        }

        /// <summary>
        /// Only does something with the cache on. It moves the row from cache to capturing so that
        /// it stops showing up as startable and ShouldStopCapturing can find it later.
        /// </summary>
        public void StartCapture(int scheduleId)
        {
            // if we use it
            if (useCache){

                try{
                    // lock it
                    lock (lockCache){
                        // get
                        Scheduler row = cache.First(sch => sch.scheduleId == scheduleId);


                        // remove
                        cache.Remove(row);

                        // and add to capturing, so we can get the list later
                        // with stop times
                        capturing.Add(row);
                    }
                }
                catch (Exception e)
                {
                    OnWarning("There was a problem moving a row from the cache.", ErrorCodes.DatabaseError, e.StackTrace);
                }
            }
        }


        /**
         *  The task of this thread is to update the cache and to check for quit
         **/
        private void dbThreadFunction()
        {
            // The first reload runs right away. After that, WaitOne sleeps cacheSize seconds and
            // returns true as soon as eQuit is set, which ends the loop.
            do
            {
                cacheUpdate();
            }
            // look if we should exit
            while (!eQuit.WaitOne(new TimeSpan(0,0, this.cacheSize)));
        }
        

        /// <summary>
        /// Only valid after Open, because eQuit and dbThread are created there.
        /// </summary>
        public void Close()
        {
            // signal the thread to stop
            eQuit.Set();
            // wait for possible update to finish
            dbThread.Join();
            // close connection
            db.Close();
            // kill thread
            dbThread.Abort();
        }

        /// <summary>
        /// Starts the cache thread every time, even when useCache is false. In that case the
        /// reloads still run but their results are never read.
        /// </summary>
        public void Open()
        {
            // aloc some variables
            eQuit = new ManualResetEvent(false);
            // define thread function

            ThreadStart dbThreadTask = new ThreadStart(dbThreadFunction);
            // create new thread
            dbThread = new Thread(dbThreadTask);
            // start it
            dbThread.Start();
        }

        /**
         * debug function, returns amount of items in the cache
         */
        public int size() {
            // Read without the lock, so the count can change during a reload.
            return cache.Count;
        }
    }
}

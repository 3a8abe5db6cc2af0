using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;

namespace mVideoEncoderService
{
    #region Database reader class
    /// <summary>
    /// Database class.
    /// </summary>
    class DatabaseReader : IDisposable
    {
        #region Properties
        
        // Database connection
        private MySqlConnection db;

        #endregion

        #region Construct, Dispose Methods

        // Standard dispose pattern-related logic.
        private bool fDisposed;

        /// <summary>Constructor</summary>
        public DatabaseReader()
        {
        }

        // Destructor
        ~DatabaseReader()
        {
            // Passes false so the finalizer does not touch db, which may already have been
            // finalized.
            Dispose(false);
        }


        /// <summary>Gets all satellites</summary>
        /// <returns>A list of all existing satellites</returns>
        public List<Satellite> getSatellites()
        {
            // Rows come back ordered by the rounded value of number, and the returned list keeps
            // that order.
            string qry = "select number, group_id from satellites order by round(number)";

            // Open must have been called first, or db is null and this throws.
            MySqlCommand cmd = new MySqlCommand(qry, this.db);

            Satellite sat;

            List<Satellite> satellites = new List<Satellite>();

            // A MySqlConnection allows only one open reader at a time, so it is closed, even when a
            // row fails, before the connection can run another command.
            using (MySqlDataReader reader = cmd.ExecuteReader())
            {
                // An empty table yields an empty list, never null.
                while (reader.Read())
                {
                    sat = new Satellite();
                    // GetInt32 throws if either column holds NULL for a row.
                    sat.number = reader.GetInt32("number");
                    sat.group_id = reader.GetInt32("group_id");
                    // Every satellite starts as Waiting whatever was stored before.
                    sat.status = SatelliteStatus.Waiting;
                    satellites.Add(sat);
                }
            }
            
            return satellites;

        }

        /// <summary>Opens the database connection</summary>
        /// <param name="connectionString">Connection string (for database connection)</param>
        public void Open(string connectionString)
        {
            // Connect to database.
            this.db = new MySqlConnection(connectionString);
            this.db.Open();
        }

        /// <summary>Closes the database connection</summary>
        public void Close()
        {
            // Close the database connection.
            this.db.Close();
        }

        /// <summary> Dispose method. </summary>
        /// <remarks> 
        /// <para>Calls the real <see cref="Dispose()"/> method of this class, which is in charge
        /// of releasing all allocated resources, including suppression of the garbage 
        /// collection queue for this object.</para>
        /// </remarks>
        public void Dispose()
        {
            this.Dispose(true);

            // This object will be cleaned up by the Dispose method; therefore, 
            // you should call GC.SupressFinalize to take this object off the 
            // finalization queue and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }


        /// <summary> Releases all resources used by this object. </summary>
        /// <remarks> 
        /// <para>If <see cref="Dispose()"/> was called, this method does all the work; if the Finalizer (destructor) 
        /// called it because the user didn't call Dispose(), this method doesn't close and dispose the managed resources 
        /// because it is no longer safe to access other managed objects.</para>
        /// </remarks>
        private void Dispose(bool fDispose)
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!this.fDisposed) 
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if (fDispose && db != null) 
                {
                    // db is null when Open was never called.
                    db.Dispose();
                }

                fDisposed = true;
            }
        }

        #endregion Construct, Dispose Methods


    }
    #endregion

}

using System;
using MySql.Data.MySqlClient;

namespace mVideoEncoderService
{
    /// <summary>
    /// Database updater class. Records any changes to the database.
    /// </summary>
    class DatabaseUpdater : IDisposable
    {
        public delegate void OnErrorDelegate(String message, ErrorCodes code, String stackTrace);
        public event OnErrorDelegate OnError;

        private MySqlConnection db;
        private Boolean fDisposed = false;

        /// <summary>
        /// Class constructor.
        /// </summary>
        public DatabaseUpdater()
        {
        }

        /// <summary>
        /// Class destructor.
        /// </summary>
        ~DatabaseUpdater()
        {
            // From the finalizer the connection is left alone, since it may already have been
            // finalized.
            Dispose(false);
        }

        /// <summary>
        /// Updates a schedule with its new status.
        /// </summary>
        /// <param name="scheduleId">
        /// The id of the schedule that needs updating.
        /// </param>
        /// <param name="status">
        /// The status the schedule is to be updated to.
        /// </param>
        public Boolean UpdateSchedule(Int32 scheduleId, ScheduleStatus status)
        {
            try
            {
                // Status is stored as the enum member's name, and both values are bound as
                // parameters rather than placed in the SQL text.
                String sql = "update schedule set capture_status = @status where schedule_id = @scheduleId";
                using (MySqlCommand command = new MySqlCommand(sql, db))
                {
                    command.Parameters.AddWithValue("@status", status.ToString());
                    command.Parameters.AddWithValue("@scheduleId", scheduleId.ToString());
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                // Any failure is rethrown as DatabaseException, with the original kept as the
                // inner exception.
                throw new DatabaseException("There was a problem updating the schedule.", e);
            }

            // Failures throw rather than return false, and a schedule id that matches no row still
            // returns true.
            return true;
        }

        /// <summary>
		/// Opens the database connection.
		/// </summary>
		/// <param name="connectionString">
		/// The database connection string.
		/// </param>
		public void Open(String connectionString)
		{
			db = new MySqlConnection(connectionString);
			db.Open();
		}

		/// <summary>
		/// Closes the database connection.
		/// </summary>
		public void Close()
		{
			db.Close();
		}

		/// <summary>
		/// Releases all resources used by the object.
		/// </summary>
        public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

        private void Dispose(Boolean fDispose)
		{
			// The flag makes repeated Dispose calls do nothing.
			if (!fDisposed)
			{
				// db is null when Open was never called or failed early.
				if(fDispose && db != null)
				{
					db.Dispose();
				}

				fDisposed = true;				
			}
		}
    }
}

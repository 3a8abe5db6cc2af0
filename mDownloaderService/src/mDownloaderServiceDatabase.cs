/*
 * Wraps one MySQL connection per instance and maps requests onto two tables: one header row per
 * call and one row per url of that call. A batch insert first adds the header row and takes its
 * generated id, then adds url rows numbered from 0; every later read, update, reset and delete
 * finds rows by that call id. Each query method opens the connection on demand, and each command
 * execution runs under a per-instance lock. Save threads write responses through
 * SaveRequestResponse, while client threads use the other methods.
 */
using System;
using System.Net.Sockets;
using System.Xml.Serialization;
using System.Threading;
using System.Text;
using System.Collections.Generic;
using MySql.Data;
using MySql.Data.MySqlClient;
using System.Data;

namespace mDownloaderService
{
    public partial class mDownloaderService
    {
        /// <summary>
        /// Provides interface methods to communicate with the database containing 
        /// Download and DownloadUrl.
        /// </summary>
        public class DownloadDatabase : IDisposable
        {
            /// <summary>
            /// Lock a DataReader to serialize reads.
            /// </summary>
            private object lockDataReader = new object();

            /// <summary>
            /// Reference to the connected MySql Database.
            /// </summary>
            private MySqlConnection db;


            /// <summary>
            /// Encoding of saved requests.
            /// </summary>
            private Encoding dbEncoding;

            /// <summary>
            /// Reserves a database connection.
            /// </summary>
            /// <param name="connectionString">Database connection string.</param>
            /// <param name="encoding">DB text encoding.</param>
            public DownloadDatabase(string connectionString, Encoding encoding)
            {
                // The connection is only created here; OpenIfClosed opens it on first use.
                this.db = new MySqlConnection(connectionString);
                // Used only by SaveRequestResponse when converting text bodies.
                this.dbEncoding = encoding;
            }

            /// <summary>
            /// Opens the connection unless it answers, under the lock that serializes its use.
            /// </summary>
            private void OpenIfClosed()
            {
                lock (lockDataReader)
                {
                    // Ping is false for a connection that is not open, so the first call on a new
                    // instance opens it here.
                    if (!db.Ping())
                    {
                        db.Open();
                    }
                }
            }

            /// <summary>
            /// Retrieve the request values for the multi if found in the database.
            /// </summary>
            /// <param name="CallId">The Id of the multi to be retrieved.</param>
            /// <returns>ClientRequest[] with the records found; empty if none.</returns>
            public ClientRequest[] FetchRequests(long CallId)
            {
                OpenIfClosed();

                List<ClientRequest> requests = new List<ClientRequest>();

                // Fetch a multi header and the associated records (5 fields). Fetched per url record.
                using (MySqlCommand command = db.CreateCommand())
                {
                    command.CommandType = CommandType.Text;

                    // Reads only the request columns of each url row; response columns are left
                    // for FetchResults.
                    command.CommandText = "select `url_id`, `url`, `method`, `use_proxy`, `post_fields` from `ajax_call_urls` where `call_id` = @call_id";
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@call_id", CallId);
                    command.Prepare();

                    lock (lockDataReader)
                    {
                        using (MySqlDataReader myReader = command.ExecuteReader())
                        {
                            if (myReader.HasRows)
                            {
                                while (myReader.Read())
                                {
                                    string postStr = string.Empty;
                                    // post_fields may be NULL, which becomes empty data.
                                    if (!myReader.IsDBNull(4))
                                    {
                                        postStr = myReader.GetString(4);
                                    }

                                    // Going through UTF-16 into UTF-8 gives the same bytes as
                                    // UTF8.GetBytes(postStr); use_proxy 'yes' and method 'post'
                                    // are compared case-insensitively, and any other value means
                                    // no proxy and GET.
                                    DownloadRequest req = new DownloadRequest(myReader.GetString("url"), myReader.GetString("use_proxy").ToLower() == "yes", (myReader.GetString("method").ToLower() == "post") ? DownloadRequest.HttpMethod.post : DownloadRequest.HttpMethod.get, Encoding.Convert(Encoding.Unicode, Encoding.UTF8, Encoding.Unicode.GetBytes(postStr)));
                                    // Keeps the call id and stored url id, so SaveRequestResponse
                                    // later updates this same row.
                                    ClientRequest nextRequest = new ClientRequest(CallId, myReader.GetInt64("url_id"), req);
                                    requests.Add(nextRequest);
                                }
                            }
                        }
                    }
                }
                return requests.ToArray();
            }

            /// <summary>
            /// Transparent conversion of DownloadRequest into a ClientRequest, save at the database.
            /// </summary>
            /// <param name="request">DownloadRequest to stash.</param>
            /// <returns>ClientRequest, or null.</returns>
            public ClientRequest DownloadRequestToClientRequest(DownloadRequest request)
            {
                // Wraps the single request in a one-element batch.
                ClientRequest[] clientRequests = DownloadRequestToClientRequest(new DownloadRequest[] { request });

                // Null when the batch call returns null or anything but exactly one item;
                // threadClient then fails on the null and logs the exception.
                if ((clientRequests != null) && (clientRequests.Length == 1))
                {
                    return clientRequests[0];
                }

                return null;
            }

            /// <summary>
            /// Transparent conversion of DownloadRequest[] into a ClientRequest[], save at the database.
            /// </summary>
            /// <param name="requests">DownloadRequests to stash.</param>
            /// <returns>ClientRequest[], or null.</returns>
            public ClientRequest[] DownloadRequestToClientRequest(DownloadRequest[] requests)
            {
                // An empty batch writes nothing; callers treat null as failure and reply -1.
                if (requests.Length == 0)
                {
                    return null;
                }

                OpenIfClosed();

                List<ClientRequest> resultClient = new List<ClientRequest>();
                long headerId = 0;

                #region Instert Multi Header

                using (MySqlCommand command = db.CreateCommand())
                {
                    command.CommandType = CommandType.Text;

                    command.CommandText = "insert into `ajax_calls` (`call_time`, `user_id`) values(now(), NULL) ";
                    command.Prepare();

                    lock (lockDataReader)
                    {
                        command.ExecuteNonQuery();
                        // Read under the same lock as the insert, so no other command on this
                        // connection runs between them.
                        headerId = command.LastInsertedId;
                    }
                }

                #endregion

                #region Insert Multi Records
                using (MySqlCommand command = db.CreateCommand())
                {
                    command.CommandType = CommandType.Text;

                    command.CommandText = "insert into `ajax_call_urls` (`call_id`, `url_id`, `url`, `method`, `use_proxy`, `post_fields`) values(@call_id, @url_id, @url, @method, @use_proxy, @data) ";

                    // Url ids restart at 0 for each call and rise by one per request in array
                    // order, e.g. three requests get 0, 1 and 2.
                    long UrlId = 0;
                    foreach (DownloadRequest req in requests)
                    {
                        // The first pass adds the six parameters by name and prepares the
                        // statement; later passes only replace values by position, so the order of
                        // the AddWithValue calls must match indexes 0 to 5 below.
                        if (!command.IsPrepared)
                        {
                            command.Parameters.AddWithValue("@call_id", headerId);
                            command.Parameters.AddWithValue("@url_id", UrlId);
                            command.Parameters.AddWithValue("@url", req.url);
                            command.Parameters.AddWithValue("@method", (req.method == DownloadRequest.HttpMethod.post) ? "post" : "get");
                            command.Parameters.AddWithValue("@use_proxy", (req.throughProxy) ? "yes" : "no");

                            // Data is stored only for POST requests that carry data; every other
                            // row gets NULL.
                            if ((DownloadRequest.HttpMethod.post == req.method) && (req.data != null))
                            {
                                command.Parameters.AddWithValue("@data", req.data);
                            }
                            else
                            {
                                command.Parameters.AddWithValue("@data", System.DBNull.Value);
                            }

                            command.Prepare();
                        }
                        else
                        {
                            command.Parameters[0].Value = headerId;
                            command.Parameters[1].Value = UrlId;
                            command.Parameters[2].Value = req.url;
                            command.Parameters[3].Value = (req.method == DownloadRequest.HttpMethod.post) ? "post" : "get";
                            command.Parameters[4].Value = (req.throughProxy) ? "yes" : "no";

                            if ((DownloadRequest.HttpMethod.post == req.method) && (req.data != null))
                            {
                                command.Parameters[5].Value = req.data;
                            }
                            else
                            {
                                command.Parameters[5].Value = System.DBNull.Value;
                            }
                        }

                        lock (lockDataReader)
                        {
                            command.ExecuteNonQuery();
                        }

                        // Each returned item carries the same call id and url id as the row just
                        // inserted.
                        resultClient.Add(new ClientRequest((int)headerId, UrlId, req));

                        UrlId++;
                    }

                    return resultClient.ToArray();
                }
                #endregion
            }


            /// <summary>
            /// Saves the response values for the url into the database.
            /// </summary>
            /// <param name="request">ClientRequest.</param>
            /// <param name="response">mWebDocument.</param>
            /// <returns>Number of database rows updated.</returns>
            public int SaveRequestResponse(ClientRequest request, mWebDocument response)
            {
                OpenIfClosed();

                int recordsUpdated = 0;

                using (MySqlCommand command = db.CreateCommand())
                {
                    byte[] body = null;
                    // A download that has an exception stores an empty body rather than the
                    // document's body.
                    if (null != response.LastException)
                    {
                        body = new byte[0]; // Zero-length byte
                    }
                    else if ((response.IsTextContentType) && (response.HasSupportedCharacterSet))
                    {
                        // Text bodies with a supported character set are treated as UTF-16 bytes
                        // and converted to the configured database encoding; other bodies are
                        // stored byte for byte.
                        body = Encoding.Convert(Encoding.Unicode, dbEncoding, response.Body);
                    }
                    else
                    {
                        body = response.Body;
                    }

                    command.CommandType = CommandType.Text;

                    // Updates the single row matching call id and url id, and replaces its url
                    // with the response URI.
                    command.CommandText = "update `ajax_call_urls` set " + Environment.NewLine +
                        "`url`    = @url," + Environment.NewLine +
                        "`http_code`    = @http_code," + Environment.NewLine +
                        "`call_content` = @call_content," + Environment.NewLine +
                        "`call_content_length` = @call_content_length," + Environment.NewLine +
                        "`call_content_type` = @call_content_type," + Environment.NewLine +
                        "`call_header`  = @call_header," + Environment.NewLine +
                        "`call_error`   = @call_error," + Environment.NewLine +
                        "`duration`     = @duration" + Environment.NewLine +
                        "where `call_id` = @call_id" + Environment.NewLine +
                        "and `url_id` = @url_id" + Environment.NewLine;
                    command.Parameters.AddWithValue("@call_id", request.callId);
                    command.Parameters.AddWithValue("@url_id", request.urlId);
                    command.Parameters.AddWithValue("@url", response.ResponseUri.ToString());
                    command.Parameters.AddWithValue("@http_code", (int)response.StatusCode);
                    command.Parameters.AddWithValue("@call_content", body);
                    // The stored byte count, e.g. 0 for the empty body of a failed download.
                    command.Parameters.AddWithValue("@call_content_length", ((body == null) || (body.Length == 0)) ? 0 : body.Length);
                    command.Parameters.AddWithValue("@call_content_type", response.ContentType);

                    StringBuilder responseHeaders = new StringBuilder();
                    // Headers are stored as one 'Name: value' line per key; with no headers the
                    // column gets an empty string.
                    if (null != response.Headers)
                    {
                        foreach (string headerKey in response.Headers.AllKeys)
                        {
                            responseHeaders.AppendLine(headerKey + ": " + response.Headers.Get(headerKey));
                        }
                    }
                    command.Parameters.AddWithValue("@call_header", responseHeaders.ToString());

                    // Duration is stored as fractional seconds.
                    command.Parameters.AddWithValue("@duration", response.Duration.TotalSeconds);

                    // Reads LastException here, so a document that is not successful must carry
                    // one.
                    if (!response.Success)
                    {
                        string headerStr = response.LastException.Message + Environment.NewLine;
                        headerStr += response.LastException.StackTrace;

                        command.Parameters.AddWithValue("@call_error", headerStr);
                    }
                    else
                    {
                        command.Parameters.AddWithValue("@call_error", null);
                    }

                    command.Prepare();

                    lock (lockDataReader)
                    {
                        // Returns the rows updated, 0 if no row matches the call id and url id.
                        recordsUpdated = command.ExecuteNonQuery();
                    }
                }

                return recordsUpdated;
            }


            /// <summary>
            /// Retrieve the number of pending downloads for a multi, if found in the database.
            /// </summary>
            /// <param name="CallId">The Id of the multi to be analyzed.</param>
            /// <returns>Number of pending webpages.</returns>
            public long FetchPendingDownloads(long CallId)
            {
                OpenIfClosed();

                long returnValue = 0;

                using (MySqlCommand command = db.CreateCommand())
                {
                    command.CommandType = CommandType.Text;
                    // A row is pending while both http_code and call_error are NULL;
                    // SaveRequestResponse always sets http_code, and ResetResponses clears both,
                    // making rows pending again.
                    command.CommandText = "select count(*) as `pending` from `ajax_call_urls` where (`call_error` is null and `http_code` is null) and `call_id` = @call_id ";
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@call_id", CallId);
                    command.Prepare();

                    lock (lockDataReader)
                    {
                        using (MySqlDataReader myReader = command.ExecuteReader())
                        {
                            // count(*) always returns one row, so the value is 0 for an unknown
                            // call id.
                            if (myReader.HasRows)
                            {
                                myReader.Read();
                                returnValue = myReader.GetInt64("pending");
                            }
                        }
                    }
                }

                return returnValue;
            }


            /// <summary>
            /// Retrieve the response values for the multi if found in the database.
            /// </summary>
            /// <param name="CallId">The Id of the multi to be retrieved.</param>
            /// <param name="UrlIdList">Url Ids to restrict the result to; all urls if null or empty.</param>
            /// <returns>SavedCallResult holding the records found.</returns>
            public SavedCallResult FetchResults(long CallId, int[] UrlIdList)
            {
                OpenIfClosed();

                SavedCallResult resultSavedResult = new SavedCallResult(CallId);
                List<SavedDocument> resultSavedDocuments = new List<SavedDocument>();

                // Fetch all URLs matching the multi id
                using (MySqlCommand command = db.CreateCommand())
                {
                    string whereUrlId = string.Empty;
                    // Url ids are written into an IN list as integers, e.g. 2 and 5 give "and
                    // `url_id` in (2, 5)"; a null or empty list adds no filter.
                    if ((UrlIdList != null) && (UrlIdList.Length != 0))
                    {
                        List<string> strUrlIdList = new List<string>();
                        foreach (int num in UrlIdList)
                        {
                            strUrlIdList.Add(num.ToString());
                        }
                        whereUrlId = "and `url_id` in (" + string.Join(", ", strUrlIdList.ToArray()) + ")";
                    }

                    command.CommandType = CommandType.Text;
                    command.CommandText = "select call_id, url_id, url, post_fields, http_code, call_content, call_content_length, call_content_type, call_header, call_error, duration, last_update, method, use_proxy from `ajax_call_urls` where `call_id` = @call_id " + whereUrlId;
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@call_id", CallId);
                    command.Prepare();

                    lock (lockDataReader)
                    {
                        using (MySqlDataReader myReader = command.ExecuteReader())
                        {
                            if (myReader.HasRows)
                            {
                                while (myReader.Read())
                                {
                                    SavedDocument savedDocument = new SavedDocument();
                                    savedDocument.callId = myReader.GetInt64("call_id");
                                    savedDocument.urlId = myReader.GetInt64("url_id");

                                    string postStr = string.Empty;
                                    if (!myReader.IsDBNull(3))
                                    {
                                        postStr = myReader.GetString(3);
                                    }

                                    // Post text is encoded straight to UTF-8, which yields the
                                    // same bytes as the conversion in FetchRequests.
                                    savedDocument.request = new DownloadRequest(myReader.GetString("url"), myReader.GetString("use_proxy").ToLower() == "yes", (myReader.GetString("method").ToLower() == "post") ? DownloadRequest.HttpMethod.post : DownloadRequest.HttpMethod.get, Encoding.UTF8.GetBytes(postStr));
                                    // DownloadResponse takes its values from the current row of
                                    // the reader, while the lock is still held.
                                    savedDocument.response = new DownloadResponse(myReader);
                                    resultSavedDocuments.Add(savedDocument);
                                }
                            }
                        }
                    }
                }

                // When nothing matched, urls is an empty array rather than null.
                resultSavedResult.urls = resultSavedDocuments.ToArray();
                return resultSavedResult;
            }

            /// <summary>
            /// Retrieve the response values for the multi if found in the database.
            /// </summary>
            /// <param name="CallId">The Id of the multi to be retrieved.</param>
            /// <returns>SavedCallResult holding the records found.</returns>
            public SavedCallResult FetchResults(long CallId)
            {
                // Passing null selects every url row of the call.
                return FetchResults(CallId, null);
            }

            /// <summary>
            /// Sets all columns of `ajax_call_urls` which refer to the call_id back to "null".
            /// </summary>
            /// <param name="CallId">Call-Id of the multi request.</param>
            /// <returns>Number of database rows updated.</returns>
            public int ResetResponses(long CallId)
            {
                OpenIfClosed();

                using (MySqlCommand command = db.CreateCommand())
                {
                    command.CommandType = CommandType.Text;
                    // Clears every response column but keeps the request columns, so the rows
                    // count as pending again and a MULTI with the same id downloads them anew.
                    command.CommandText = "update `ajax_call_urls` set `http_code` = null, `call_content` = null, `call_content_length` = null, `call_content_type` = null, `call_header` = null, `call_error` = null, `duration` = null, `last_update` = null where `call_id` = @call_id ";
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@call_id", CallId);
                    command.Prepare();

                    lock (lockDataReader)
                    {
                        return command.ExecuteNonQuery();
                    }
                }
            }

            /// <summary>
            /// Deletes the multi header and all rows of `ajax_call_urls` which refer to the call_id.
            /// </summary>
            /// <param name="CallId">Call-Id of the multi request.</param>
            /// <returns>Number of database rows deleted.</returns>
            public int DeleteRequest(long CallId)
            {
                OpenIfClosed();

                using (MySqlCommand command = db.CreateCommand())
                {
                    command.CommandType = CommandType.Text;
                    // The left join deletes the header row even when it has no url rows; MySQL
                    // counts rows from both tables, e.g. a call with 3 urls returns 4.
                    command.CommandText = "delete u.*, c.* " +
                        "from `ajax_calls` c " +
                        "  left join `ajax_call_urls` u " +
                        "  on c.`call_id` = u.`call_id` " +
                        "where c.`call_id` = @call_id ";
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@call_id", CallId);
                    command.Prepare();

                    lock (lockDataReader)
                    {
                        return command.ExecuteNonQuery();
                    }
                }
            }



            #region IDisposable Members

            /// <summary>
            /// True, once the object has been disposed.
            /// </summary>
            private bool disposed;

            /// <summary>
            /// Finalizer; calls Dispose without releasing managed resources.
            /// </summary>
            ~DownloadDatabase()
            {
                // Passes false so that the connection, itself a managed object, is left alone
                // during finalization.
                this.Dispose(false);
            }

            /// <summary>
            /// Releases the database connection.
            /// <param name="disposing">True, if called from Dispose(). False,
            /// if called from the finalizer.</param>
            /// </summary>
            public void Dispose(bool disposing)
            {
                // Later calls do nothing, so Dispose may be called more than once.
                if (!this.disposed)
                {
                    if (disposing)
                    {
                        db.Dispose();
                    }
                    this.disposed = true;
                }
            }

            /// <summary>
            /// Standard .NET Dispose; releases the database connection and suppresses finalization.
            /// </summary>
            public void Dispose()
            {
                this.Dispose(true);
                // The connection is already released, so the finalizer is no longer needed.
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Read-only accessor to disposed.
            /// </summary>
            public bool isDisposed
            {
                get
                {
                    return this.disposed;
                }
            }

            #endregion
        }
    }
}

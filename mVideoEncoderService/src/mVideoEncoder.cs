/*
 * Runs a Windows service that connects a video encoder, a Crestron adapter, a schedule table and a
 * schedule monitor, and reacts to the monitor's events. OnStart builds the MySQL connection string
 * from app settings and opens each part. It then reads the satellites from the database, opens the
 * monitor with them, and waits for the monitor's loading signal before starting a main thread that
 * idles until eClosing is set. From then on, monitor events drive streaming, channel changes,
 * capture start and stop, IR control locking and schedule status updates in the database. Errors
 * are written to the Application event log, set an exit code, send a notification mail through an
 * HTTP POST over a raw TCP socket, and stop the service. OnStop ends running captures, closes the
 * monitor and the schedule table, and releases the main thread.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.Net.Sockets;
using System.IO;
using System.Text.RegularExpressions;

namespace mVideoEncoderService
{
    public class mVideoEncoder : ServiceBase
    {
        #region Declarations
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Diagnostics.EventLog eventLog;
        /// <summary>
        /// Made once in the constructor and set only by OnStop; the main thread polls it every 500
        /// ms and returns once it is set.
        /// </summary>
        private ManualResetEvent eClosing;
        private NameValueCollection settings;
        private Encoder encoder;
        private ScheduleMonitor monitor;
        /// <summary>
        /// Remade on every OnStart and set by monitor_OnFinishLoading; OnStart blocks on it before
        /// starting the main thread.
        /// </summary>
        private ManualResetEvent eLoading;
        /// <summary>
        /// Created in OnStop just before the monitor is closed, and set by
        /// monitor_OnFinishStopping.
        /// </summary>
        private ManualResetEvent eStopping;
        /// <summary>
        /// Holds one plain object per satellite read from the database, in the order the reader
        /// returned them.
        /// </summary>
        private List<object> lockSatellite;
        private CrestronAdapter crestron;
        private Thread mainThread;
        private ScheduleTableAdapter scheduleTable;
        /// <summary>
        /// Set by the first OnStop call, so later calls do nothing and monitor_OnError does not
        /// request a second Stop.
        /// </summary>
        private bool stopping = false;
        /// <summary>
        /// Empty until OnStart builds it; every DatabaseReader and DatabaseUpdater in this class
        /// opens with it.
        /// </summary>
        private string dbConnectionString = string.Empty;
        #endregion

        #region Construct and Destruct
        /// <summary>
        /// Only eClosing is made here; the other parts and events are created in OnStart and
        /// OnStop, so they are null until then.
        /// </summary>
        public mVideoEncoder()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            this.eClosing = new ManualResetEvent(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Setup Designer
        private void InitializeComponent()
        {
            this.eventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).BeginInit();
            // 
            // eventLog
            // 
            this.eventLog.Log = "Application";
            this.eventLog.Source = "mVideoEncoderService";
            // 
            // mVideoEncoder
            // 
            this.ServiceName = "mVideoEncoderService";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).EndInit();

        }
        #endregion

        #region Service Control
        /// <summary>
        /// Any failure in the first block sets a nonzero ExitCode, which skips the main thread and
        /// makes the finally block stop the service.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            eLoading = new ManualResetEvent(false);
            
            this.settings = ConfigurationManager.AppSettings;
            try
            {
                // Setting values are inserted as given. For example, db_server "h" and db_port
                // "3306" give "SERVER=h;PORT=3306;…". A missing key concatenates as an empty
                // value, as in "PORT=;".
                this.dbConnectionString = "SERVER=" + settings["db_server"] + ";" +
                             "PORT=" + settings["db_port"] + ";" +
                             "DATABASE=" + settings["db_database"] + ";" +
                             "USER=" + settings["db_user"] + ";" +
                             "PASSWORD=" + settings["db_pass"];

                StreamsSection config = (StreamsSection)ConfigurationManager.GetSection("StreamsSection");

                this.encoder = new Encoder();
                // Handlers are attached before Open, so a warning or error raised while opening
                // already reaches this class.
                this.encoder.OnError += new Encoder.OnErrorDelegate(monitor_OnError);
                this.encoder.OnWarning += new Encoder.OnWarningDelegate(monitor_OnWarning);
                this.encoder.Open();

                this.crestron = new CrestronAdapter();
                this.crestron.OnWarning += new CrestronAdapter.OnWarningDelegate(monitor_OnWarning);

                this.scheduleTable = new ScheduleTableAdapter();
                this.scheduleTable.OnWarning += new ScheduleTableAdapter.OnWarningDelegate(monitor_OnWarning);
                this.scheduleTable.Open();

                // The monitor has no link to the other parts: it raises events, and the handlers
                // below turn them into encoder, Crestron, schedule table and database calls.
                this.monitor = new ScheduleMonitor();
                this.monitor.OnStartStreaming += new ScheduleMonitor.StartStreamingHandler(monitor_TriggerStartStreaming);
                this.monitor.OnStopStreaming += new ScheduleMonitor.StopStreamingHandler(monitor_TriggerStopStreaming);
                this.monitor.OnError += new ScheduleMonitor.OnErrorDelegate(monitor_OnError);
                this.monitor.OnWarning += new ScheduleMonitor.OnWarningDelegate(monitor_OnWarning);
                this.monitor.OnFinishLoading += new ScheduleMonitor.OnFinishLoadingDelegate(monitor_OnFinishLoading);
                this.monitor.OnFinishStopping += new ScheduleMonitor.OnFinishStoppingDelegate(monitor_OnFinishStopping);
                this.monitor.OnStartCapturing += new ScheduleMonitor.StartCapturingHandler(monitor_OnStartCapturing);
                this.monitor.OnStopCapturing += new ScheduleMonitor.StopCapturingHandler(monitor_OnStopCapturing);
                this.monitor.OnChangeChannel += new ScheduleMonitor.ChangeChannelHandler(monitor_OnChangeChannel);
                this.monitor.OnShouldStartCapturing += new ScheduleMonitor.ShouldStartCapturingHandler(monitor_OnShouldStartCapturing);
                this.monitor.OnShouldStopCapturing += new ScheduleMonitor.ShouldStopCapturingHandler(monitor_OnShouldStopCapturing);

                // The satellite list is read once here, under the same connection string, and
                // passed to the monitor below.
                this.lockSatellite = new List<object>();
                List<Satellite> satellites;
                using (DatabaseReader reader = new DatabaseReader())
                {
                    reader.Open(this.dbConnectionString);
                    satellites = reader.getSatellites();
                    foreach (Satellite satellite in satellites)
                    {
                        this.lockSatellite.Add(new object());
                    }
                    reader.Close();
                }

                // The monitor opens last, after every handler is attached; the wait below depends
                // on it raising OnFinishLoading.
                this.monitor.Open(this.dbConnectionString, satellites);
            }
            catch (WMEncoderException e)
            {
                eventLog.WriteEntry("There was a problem with the encoder application. Please see the next message for details", EventLogEntryType.Warning);
                eventLog.WriteEntry(e.Message + ". See the trace in the next log entry", EventLogEntryType.Error);
                eventLog.WriteEntry(e.StackTrace, EventLogEntryType.Information);
                this.ExitCode = 196;
            }
            catch (MySqlException e)
            {
                eventLog.WriteEntry("There was a problem connecting to the mysql database. The application will continue to stream, but will not be capable to capture. Please see the next message for details", EventLogEntryType.Warning);
                eventLog.WriteEntry(e.Message + ". See the trace in the next log entry", EventLogEntryType.Error);
                eventLog.WriteEntry(e.StackTrace, EventLogEntryType.Information);
                this.ExitCode = 4313;
            }
            catch (Exception e)
            {
                eventLog.WriteEntry("There was a problem with the service. Please see the next message for details", EventLogEntryType.Warning);
                eventLog.WriteEntry(e.Message + ". See the trace in the next log entry", EventLogEntryType.Error);
                eventLog.WriteEntry(e.StackTrace, EventLogEntryType.Information);
                this.ExitCode = 13816;
            }

            try
            {
                // The wait has no timeout, so OnStart does not return until the monitor signals
                // that loading has finished.
                if (this.ExitCode == 0)
                {
                    while (!eLoading.WaitOne(500)) ;
                    ThreadStart ts = new ThreadStart(mainThreadFunction);
                    this.mainThread = new Thread(ts);
                    this.mainThread.Start();
                }
            }
            catch (Exception) { }
            finally
            {
                if (this.ExitCode != 0)
                {
                    // base.Stop leads to OnStop, which closes only the parts that are not null.
                    base.Stop();
                }
            }
        }
        /// <summary>
        /// Answers the monitor's query by passing on the schedule lines that the schedule table
        /// reports as due to stop.
        /// </summary>
        private List<Scheduler> monitor_OnShouldStopCapturing()
        {
            return this.scheduleTable.ShouldStopCapturing();
        }
        private List<Scheduler> monitor_OnShouldStartCapturing()
        {
            return this.scheduleTable.ShouldStartCapturing();
        }
        /// <summary>
        /// The receiver is tuned only when session is -1, but the IR controls for the satellite are
        /// locked in every case. Then the line is marked Capturing, first in the database and then
        /// in the schedule table.
        /// </summary>
        private void monitor_OnChangeChannel(Scheduler scheduleLine)
        {
            if (scheduleLine.session == -1)
                this.crestron.CrestronChangeChannel((Input)scheduleLine.satelliteNumber, scheduleLine.channelNumber.ToString(), (ChannelType)scheduleLine.channelTypeId);

            this.crestron.LockIRControls((Input)scheduleLine.satelliteNumber);

            using (DatabaseUpdater db = new DatabaseUpdater())
            {
                db.Open(this.dbConnectionString);
                db.UpdateSchedule(scheduleLine.scheduleId, ScheduleStatus.Capturing);
                db.Close();
            }

            this.scheduleTable.StartCapture(scheduleLine.scheduleId);
        }
        /// <summary>
        /// The encoder returns the schedule line of the capture it ended, and that line's id is
        /// marked Done. For a radio channel, the input is switched back with CrestronTVRadio and a
        /// mail is sent; no exception from sendMail is caught in this method.
        /// </summary>
        private void monitor_OnStopCapturing(int inputDevice, int outputDevice)
        {
            Scheduler scheduleLine = this.encoder.StopCapturing(inputDevice, outputDevice);
            this.eventLog.WriteEntry("Unlocking controls for Sat" + inputDevice);
            this.crestron.UnlockIRControls((Input)inputDevice);

            using (DatabaseUpdater db = new DatabaseUpdater())
            {
                db.Open(this.dbConnectionString);
                db.UpdateSchedule(scheduleLine.scheduleId, ScheduleStatus.Done);
                db.Close();
            }
            
            if ((ChannelType)scheduleLine.channelTypeId == ChannelType.Radio)
            {
                crestron.CrestronTVRadio((Input)inputDevice);
                sendMail("mVideoEncoderService TV Switch", "The mVideoEncoder Service attempted to switch the <strong>Sat" + inputDevice + "</strong> from Radio to TV.", getMailRecipients());
            }
        }
        /// <summary>
        /// The source is switched through Crestron only when session is -1; the encoder starts
        /// capturing in every case.
        /// </summary>
        private void monitor_OnStartCapturing(int inputDevice, int outputDevice, Scheduler scheduleLine)
        {
            if (scheduleLine.session == -1)
            {
                this.crestron.CrestronSwitchSource((Input)inputDevice, (Output)outputDevice);
            }

            this.encoder.StartCapturing(inputDevice, outputDevice, scheduleLine);
            this.eventLog.WriteEntry("Locking controls for Sat" + inputDevice);
        }
        private void monitor_OnFinishStopping()
        {
            this.eStopping.Set();
        }
        private void monitor_OnFinishLoading()
        {
            this.eLoading.Set();
        }
        /// <summary>
        /// Builds a form body such as "recipients[]=a&amp;recipients[]=b&amp;subject=S&amp;body=B".
        /// With no recipients, the body starts at "subject=". Values go in unencoded, and
        /// Content-Length is the character count of that string.
        /// </summary>
        private void sendMail(string subject, string body, List<string> recipients)
        {
            string recipientsString = "";
            foreach (string recipient in recipients)
            {
                recipientsString += (recipientsString == "" ? "" : "&") + "recipients[]="+recipient;
            }

            recipientsString += (recipientsString == "" ? "" : "&") + "subject=" + subject + "&body=" + body;
            // Each line of the request ends in a bare "\n", and the blank line from "\n\n"
            // separates the headers from the form body.
            string packet = "POST /modules/mail/ HTTP/1.1\n" +
                "Host: " + settings["mailScript_host"] + ":" + settings["mailScript_port"] + "\n" +
                "Connection: keep-alive\n" +
                "User-Agent: Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US) AppleWebKit/533.2 (KHTML, like Gecko) Chrome/5.0.342.9 Safari/533.2\n" +
                "Accept: application/xml,application/xhtml+xml,text/html;q=0.9,text/plain;q=0.8,image/png,*/*;q=0.5\n" +
                "Accept-Encoding: gzip,deflate,sdch\n" +
                "Accept-Language: en-US,fr-FR;q=0.8,fr;q=0.6,en;q=0.4\n" +
                "Accept-Charset: ISO-8859-1,utf-8;q=0.7,*;q=0.3\n" +
                "Content-Type: application/x-www-form-urlencoded\n" +
                "Content-Length: " + recipientsString.Length + "\n\n" + recipientsString;
            string reply = "";
            // int.Parse throws if mailScript_port is missing or not numeric, and the TcpClient
            // constructor throws if it cannot connect; both exceptions reach the caller.
            using (TcpClient socket = new TcpClient(settings["mailScript_host"], int.Parse(settings["mailScript_port"])))
            {
                NetworkStream ns = socket.GetStream();
                StreamWriter sw = new StreamWriter(ns);
                StreamReader sr = new StreamReader(ns);

                sw.Write(packet);
                sw.Flush();
                // Lines are read until the blank line that ends the HTTP headers, or until the
                // script closes the connection. The next line is the first body line, which the
                // mail script answers with "Mail sent".
                do
                {
                    reply = sr.ReadLine();
                } while (reply != null && reply != "");

                // If the header loop ended because the stream closed, reply is null, and null plus
                // another null read concatenates to "". That differs from "Mail sent", so a
                // MailError warning follows.
                reply += sr.ReadLine();


                sw.Close();
                sr.Close();
                ns.Close();
            }
            // Only the exact text "Mail sent" counts as success; any other reply is raised as a
            // MailError warning with "N/A" as its trace.
            if (reply != "Mail sent")
            {
                this.monitor_OnWarning("There was a problem sending the error e-mail. The error is: " + reply, ErrorCodes.MailError, "N/A");
            }
        }
        /// <summary>
        /// Returns the mail value of each entry in AddressesSection, in config order; an empty
        /// section gives an empty list.
        /// </summary>
        private List<string> getMailRecipients()
        {
            AddressesSection config = (AddressesSection)ConfigurationManager.GetSection("AddressesSection");

            List<string> recipients = new List<string>();
            foreach (AddressConfigElement address in config.addresses)
            {
                recipients.Add(address.mail);
            }
            return recipients;
        }
        private void sendErrorMail()
        {
            sendMail("mVideoEncoder Service Error", "mVideoEncoder Service generated a severe error and is probably down. Please check the logs and restart the service on stream01.example.", getMailRecipients());
        }
        /// <summary>
        /// Picks the log entries by code. ApplicationError, WMEncoderError, DatabaseError and
        /// CrestronError write a warning and then the trace as an error. MailError writes the same
        /// pair, but the first entry as information. Any code not listed here writes nothing.
        /// </summary>
        private void monitor_OnWarning(string message, ErrorCodes code, string stackTrace)
        {
            if (code==ErrorCodes.ApplicationError || code==ErrorCodes.WMEncoderError || code==ErrorCodes.DatabaseError || code==ErrorCodes.CrestronError)
            {
                this.eventLog.WriteEntry(message+"\nPlease see the next message for details.", EventLogEntryType.Warning);
                this.eventLog.WriteEntry(stackTrace, EventLogEntryType.Error);
            }
            else if (code == ErrorCodes.ScheduleErrors)
            {
                this.eventLog.WriteEntry(message, EventLogEntryType.Warning);
            }
            else if (code == ErrorCodes.Message)
            {
                this.eventLog.WriteEntry(message, EventLogEntryType.Information);
            }
            else if (code == ErrorCodes.MailError)
            {
                this.eventLog.WriteEntry(message + "\nPlease see the next message for details.", EventLogEntryType.Information);
                this.eventLog.WriteEntry(stackTrace, EventLogEntryType.Error);
            }
            else if (code == ErrorCodes.NoCapturingError)
            {
                // The message must end in "[digits]" with no earlier "[". For example, "No capture
                // for line [42]" becomes "42", which parses to 42. A message that does not match
                // is returned unchanged, and int.Parse then throws a FormatException.
                string pattern = @"^[^\[]*\[(\d+)\]$";
                Regex reg = new Regex(pattern);
                int scheduleId = int.Parse(reg.Replace(message, "$1"));
                using (DatabaseUpdater db = new DatabaseUpdater())
                {
                    db.Open(this.dbConnectionString);
                    db.UpdateSchedule(scheduleId, ScheduleStatus.Error);
                    db.Close();
                }
                this.eventLog.WriteEntry(message, EventLogEntryType.Warning);
            }
        }
        /// <summary>
        /// A null exception gives the trace "N/A". Otherwise the trace is the exception text, its
        /// type and its stack, then a blank line, then the same three parts for the inner exception
        /// if there is one.
        /// </summary>
        private void monitor_OnError(string message, ErrorCodes code, Exception e)
        {
            string stackTrace = "N/A";
            if (e != null)
            {
                stackTrace = e.ToString() + Environment.NewLine + e.GetType().ToString();
                stackTrace += Environment.NewLine;
                stackTrace += e.StackTrace;

                stackTrace += Environment.NewLine;
                stackTrace += Environment.NewLine;

                if (e.InnerException != null)
                {
                    stackTrace += e.InnerException.ToString() + Environment.NewLine + e.InnerException.GetType().ToString();
                    stackTrace += Environment.NewLine;
                    stackTrace += e.InnerException.StackTrace;
                }
            }
            this.monitor_OnWarning(message, code, stackTrace);
            // Only these three codes change ExitCode; other codes leave its current value.
            if (code == ErrorCodes.ApplicationError)
                this.ExitCode = 13816;
            if (code == ErrorCodes.DatabaseError)
                this.ExitCode = 4313;
            if (code == ErrorCodes.WMEncoderError)
                this.ExitCode = 196;
            // A failed error mail re-enters this method with MailError, which skips both the mail
            // and the Stop call, so the recursion goes only one level deep.
            if (code != ErrorCodes.MailError)
            {
                try
                {
                    sendErrorMail();
                }
                catch (Exception newEx)
                {
                    this.monitor_OnError("There was an error sending the mail with the previous error message.", ErrorCodes.MailError, newEx);
                }
            }
            // The stopping flag prevents a second Stop while OnStop is already running; a
            // MailError never stops the service.
            if (!this.stopping && code != ErrorCodes.MailError)
            { 
                this.Stop();
            }
        }
        private void monitor_TriggerStopStreaming(int outputDevice)
        {
            this.encoder.StopStreaming(outputDevice);
        }
        private void monitor_TriggerStartStreaming(int outputDevice)
        {
            this.encoder.StartStreaming(outputDevice);
        }
        /// <summary>
        /// For each session still capturing, unlocks the satellite's IR controls and marks its
        /// schedule line Aborted. Radio lines also get a mail and a switch back to TV, and the mail
        /// is sent before the switch. The encoder is closed only after every session has been
        /// handled.
        /// </summary>
        private void shutDownWME()
        {
            List<WMESession> sessions = encoder.getSessions();

            foreach (WMESession currentSession in sessions)
            {
                if (currentSession.isCapturing())
                {
                    crestron.UnlockIRControls((Input)currentSession.scheduleLine.satelliteNumber);
                    using (DatabaseUpdater reader = new DatabaseUpdater())
                    {
                        reader.Open(this.dbConnectionString);
                        reader.UpdateSchedule(currentSession.scheduleLine.scheduleId, ScheduleStatus.Aborted);
                        reader.Close();
                    }
                    
                    if ((ChannelType)currentSession.scheduleLine.channelTypeId == ChannelType.Radio)
                    {
                        try
                        {
                            sendMail("mVideoEncoder TV Switch", "The mVideoEncoder Service attempted to switch the <strong>Sat" + currentSession.scheduleLine.satelliteNumber + "</strong> from Radio to TV.", getMailRecipients());
                        }
                        catch (Exception e)
                        {
                            // The stop goes on without the mail; the failure is logged.
                            this.monitor_OnError("There was an error sending the TV switch mail.", ErrorCodes.MailError, e);
                        }
                        crestron.CrestronTVRadio((Input)currentSession.scheduleLine.satelliteNumber);
                    }
                }
            }

            encoder.Close();
        }
        /// <summary>
        /// OnStop can be reached from the service controller, from base.Stop in OnStart or from
        /// monitor_OnError; the stopping flag makes only the first call do the work.
        /// </summary>
        protected override void OnStop()
        {
            if (!this.stopping)
            {
                this.stopping = true;
                // Running captures are wound down before the monitor and schedule table close.
                // After a failed start, only the parts that were made are closed.
                if (this.encoder != null)
                    this.shutDownWME();

                // eStopping is created before monitor.Close, so it exists if the monitor reports
                // that it has finished stopping while or after it closes.
                this.eStopping = new ManualResetEvent(false);
                if (this.monitor != null)
                    this.monitor.Close();

                if (this.scheduleTable != null)
                    this.scheduleTable.Close();
                // Setting eClosing ends the main thread's polling loop. The thread then gets up to
                // 30 seconds to finish, and Abort is called whether or not it has ended.
                this.eClosing.Set();
                if (this.mainThread != null)
                {
                    this.mainThread.Join(30000);
                    this.mainThread.Abort();
                }
            }
        }
        #endregion

        #region Main
        /// <summary>
        /// Logs either a startup entry or a missing-config warning, depending on whether the
        /// "title" setting exists; the config path shown is the first command-line argument plus
        /// ".config". The thread then does nothing until eClosing is set. The catch blocks cover
        /// only that wait, and the MySqlException catch does not change ExitCode.
        /// </summary>
        private void mainThreadFunction()
        {
            if (this.settings["title"] == null)
            {
                eventLog.WriteEntry("Config file is either missing either incomplete, please save it under '" + Environment.GetCommandLineArgs()[0] + ".config'", EventLogEntryType.Warning);
            }
            else
            {
                eventLog.WriteEntry(this.settings["title"] + " launched!" + Environment.NewLine + "Using the following config file: '" + Environment.GetCommandLineArgs()[0] + ".config'", EventLogEntryType.Information);
            }
            try
            {
                while (!this.eClosing.WaitOne(500)) ;
            }
            catch (WMEncoderException e)
            {
                eventLog.WriteEntry("There was a problem with the encoder application. Please see the next message for details", EventLogEntryType.Warning);
                eventLog.WriteEntry(e.Message + ". See the trace in the next log entry", EventLogEntryType.Error);
                eventLog.WriteEntry(e.StackTrace, EventLogEntryType.Information);
                this.ExitCode = 196;
            }
            catch (MySqlException e)
            {
                eventLog.WriteEntry("There was a problem connecting to the mysql database. The application will continue to stream, but will not be capable to capture. Please see the next message for details", EventLogEntryType.Warning);
                eventLog.WriteEntry(e.Message + ". See the trace in the next log entry", EventLogEntryType.Error);
                eventLog.WriteEntry(e.StackTrace, EventLogEntryType.Information);
            }
            catch (Exception e)
            {
                eventLog.WriteEntry("There was a problem with the service. Please see the next message for details", EventLogEntryType.Warning);
                eventLog.WriteEntry(e.Message + ". See the trace in the next log entry", EventLogEntryType.Error);
                eventLog.WriteEntry(e.StackTrace, EventLogEntryType.Information);
                this.ExitCode = 13816;
            }
        }
        #endregion
    }
}

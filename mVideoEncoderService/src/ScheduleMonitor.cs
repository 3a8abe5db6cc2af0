/*
 * Drives capture and streaming devices from a schedule on a dedicated highest-priority thread that
 * Open starts and Close stops. At startup the thread builds one capture card per configured
 * stream, raises a streaming start for each, and signals that loading is finished. After that it
 * asks its handlers once a second which schedules should start and which should stop. Starting a
 * schedule reserves a waiting card and satellite by marking both Capturing and stamping the
 * schedule id on them, then raises the capture start at once or queues it until its date. Stopping
 * finds the pair by that schedule id and frees it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Configuration;

using System.ServiceProcess;
using MySql.Data.MySqlClient;
using System.Diagnostics;
using WMEncoderLib;

namespace mVideoEncoderService
{
    /// <summary>
    /// The class "ScheduleMonitor" is the responsible of monitoring the scheduler.
    /// This class monitors the Scheduler in order to start and stop captures when the time comes.
    /// 
    /// </summary>

    class ScheduleMonitor
    {
        /// <summary>
        /// The monitor does no device work itself: it raises these events and leaves the work to
        /// their handlers. The two Should... events run the other way, as queries returning the
        /// schedules to start or stop on each pass.
        /// </summary>
        public delegate void StartCapturingHandler(int inputDevice, int outputDevice, Scheduler scheduleLine);
        public event StartCapturingHandler OnStartCapturing;
        public delegate void ChangeChannelHandler(Scheduler scheduleLine);
        public event ChangeChannelHandler OnChangeChannel;
        public delegate void StopCapturingHandler(int inputDevice, int outputDevice);
        public event StopCapturingHandler OnStopCapturing;
        public delegate void StartStreamingHandler(int outputDevice);
        public event StartStreamingHandler OnStartStreaming;
        public delegate void StopStreamingHandler(int outputDevice);
        public event StopStreamingHandler OnStopStreaming;
        public delegate void OnErrorDelegate(String message, ErrorCodes code, Exception e);
        public event OnErrorDelegate OnError;
        public delegate void OnWarningDelegate(String message, ErrorCodes code, String stackTrace);
        public event OnWarningDelegate OnWarning;
        public delegate void OnFinishLoadingDelegate();
        public event OnFinishLoadingDelegate OnFinishLoading;
        public delegate void OnFinishStoppingDelegate();
        public event OnFinishStoppingDelegate OnFinishStopping;
        public delegate List<Scheduler> ShouldStartCapturingHandler();
        public event ShouldStartCapturingHandler OnShouldStartCapturing;
        public delegate List<Scheduler> ShouldStopCapturingHandler();
        public event ShouldStopCapturingHandler OnShouldStopCapturing;

        //We save the different IDs of the schedule. This value is necessary when we want to 
        // rollback a failed capture
        private List<int> CapturesPending = new List<int>();

        public ScheduleMonitor()
        {
            eQuit = new ManualResetEvent(false);
        }

        /// <summary>
        /// Created unsignalled in the constructor; Close sets it, and the monitor loop polls it
        /// between passes.
        /// </summary>
        ManualResetEvent eQuit;
        Thread thMonitor;
        /// <summary>
        /// Built by MonitorThread from the StreamsSection configuration, so it stays null until
        /// that thread has started.
        /// </summary>
        List<CaptureCard> cards;
        /// <summary>
        /// The list reference passed to Open; status and scheduleId changes made here are visible
        /// to whoever holds the same list.
        /// </summary>
        List<Satellite> satellites;

        /// <summary>
        /// Schedules already holding a reserved card and satellite whose start date is still in the
        /// future.
        /// </summary>
        List<CaptureDelayed> capturesDelayed = new List<CaptureDelayed>();

        /// <summary>
        /// Stores the satellites before starting the thread, because the monitor loop searches them
        /// from its first pass.
        /// </summary>
        public void Open(string dsn, List<Satellite> satellites)
        {
            this.satellites = satellites;
            ParameterizedThreadStart monitorThreadStart = new ParameterizedThreadStart(MonitorThread);
            thMonitor = new Thread(monitorThreadStart);
            thMonitor.Priority = ThreadPriority.Highest;
            thMonitor.Start(dsn);
        }

        /// <summary>
        /// Asks the loop to end, waits up to 30 seconds for the thread, and warns if it is still
        /// running. OnFinishStopping is raised whether or not the join succeeded.
        /// </summary>
        public void Close()
        {
            eQuit.Set();
            if (thMonitor != null && thMonitor.IsAlive)
            {
                if (!thMonitor.Join(30000))
                {
                    OnWarning("Thread not stopped.", ErrorCodes.Message, "");
                }
            }
            OnFinishStopping();
        }

        /// <summary>
        /// Returns the first Waiting card in configuration order. First throws when nothing
        /// matches, and the catch turns that into null.
        /// </summary>
        private CaptureCard FindFreeCaptureCard()
        {
            try
            {
                return cards.First(card => card.status == CaptureCardStatus.Waiting);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Like FindFreeCaptureCard, but the satellite must also be in the requested channel group;
        /// null when none is free.
        /// </summary>
        private Satellite FindFreeSatellite(int group_id)
        {
            try
            {
                return satellites.First(satellite => satellite.status == SatelliteStatus.Waiting && satellite.group_id == group_id);
            }   
            catch 
            {
                return null;
            }
        }

        public void MonitorThread(object connectionString)
        {
            try
            {
                StreamsSection streamSection =
                    (StreamsSection)ConfigurationManager.GetSection("StreamsSection");


                cards = new List<CaptureCard>();
                for (int card = 0; card < streamSection.Streams.count; card++)
                {
                    CaptureCard newCard = new CaptureCard();
                    newCard.number = streamSection.Streams[card].outputNumber;
                    newCard.status = CaptureCardStatus.Waiting;

                    cards.Add(newCard);

                    OnStartStreaming(streamSection.Streams[card].outputNumber);
                }

                OnFinishLoading();

                // WaitOne returns false when its one-second timeout runs out, so the body runs
                // about once a second until Close sets eQuit.
                while (eQuit.WaitOne(1000) == false)
                {
                    // Failures inside a pass are caught here so the loop goes on with the next
                    // pass.
                    try
                    {
                        // *********** start captures ***********

                        List<Scheduler> scheduleLine = OnShouldStartCapturing();
                        CaptureCard card;
                        Satellite satellite;

                        foreach (Scheduler schedule in scheduleLine)
                        {
                            // A session of -1 takes any free card and any free satellite of the
                            // schedule's channel group. Any other session asks for the card and
                            // the satellite whose number equals it. For example, with session 2,
                            // if card 2 is Capturing, card becomes null and the schedule is not
                            // started even though satellite 2 is free.
                            if (schedule.session == -1)
                            {
                                card = FindFreeCaptureCard();
                                satellite = FindFreeSatellite(schedule.channelGroup);
                                
                            }
                            else
                            {
                                // First throws when no card or satellite has that number; the
                                // catch then leaves both null.
                                try
                                {
                                    card = cards.First(_card => _card.number == schedule.session);   
                                    if(card.status!=CaptureCardStatus.Waiting) 
                                        card=null;
                                    satellite = satellites.First(_satellite => _satellite.number == schedule.session);
                                    if(satellite.status!=SatelliteStatus.Waiting) 
                                        satellite=null;
                                }
                                catch
                                {
                                    card = null;
                                    satellite = null;
                                }
                            }

                            if (card != null && satellite != null)
                            {
                                // These ids are what the stop phase later searches for to find the
                                // pair.
                                card.scheduleId = schedule.scheduleId;
                                satellite.scheduleId = schedule.scheduleId;

                                //if a capture which is pending exits we delete it from the 
                                // list of pending captures because it is starting right now
                                if (CapturesPending.Find(id => id == schedule.scheduleId) != 0)
                                {
                                    CapturesPending.Remove(schedule.scheduleId);
                                }

                                // Marking both devices Capturing here reserves them, so later
                                // schedules in this pass or in queued starts cannot take them.
                                card.status = CaptureCardStatus.Capturing;
                                satellite.status = SatelliteStatus.Capturing;

                                // The schedule handed to OnChangeChannel and OnStartCapturing
                                // carries the assigned satellite number.
                                schedule.satelliteNumber = satellite.number;

                                OnChangeChannel(schedule);
                                // A past or current date starts at once; a future one is queued
                                // and started by the loop below once its date comes.
                                if (schedule.date <= System.DateTime.Now)
                                {
                                    OnStartCapturing(satellite.number, card.number, schedule);
                                }
                                else
                                {
                                    CaptureDelayed delayed = new CaptureDelayed();
                                    delayed.inputDevice = satellite.number;
                                    delayed.outputDevice = card.number;
                                    delayed.scheduleLine = schedule;
                                    delayed.date = schedule.date;
                                    capturesDelayed.Add(delayed);
                                }
                                
                            }
                            else if (card == null && schedule.date >= System.DateTime.Now)
                            {
                                if (CapturesPending.Find(id => id == schedule.scheduleId) == 0)
                                {
                                    CapturesPending.Add(schedule.scheduleId);
                                    OnWarning("There was a problem with the schedule " + schedule.scheduleId + 
                                        ". The service could not find a free card to start capture.", ErrorCodes.ScheduleErrors, "");
                                }
                            }
                            else if (satellite == null && schedule.date >= System.DateTime.Now)
                            {
                                if (CapturesPending.Find(id => id == schedule.scheduleId) == 0)
                                {
                                    CapturesPending.Add(schedule.scheduleId);
                                    OnWarning("There was a problem with the schedule " + schedule.scheduleId +
                                        ". The service could not find a free satellite to start capture.", ErrorCodes.ScheduleErrors, "");
                                }
                            }
                        }

                        // The index only advances when an entry stays, because removing one shifts
                        // the later entries down into the current slot.
                        int index = 0;
                        while (index < capturesDelayed.Count)
                        {
                            CaptureDelayed delayed = capturesDelayed[index];
                            if (delayed.date <= System.DateTime.Now)
                            {
                                // Removed first, so a start that throws is not tried again every
                                // second.
                                capturesDelayed.Remove(delayed);
                                OnStartCapturing(delayed.inputDevice, delayed.outputDevice, delayed.scheduleLine);
                            }
                            else
                            {
                                index++;
                            }
                        }

                        // *********** end captures ***********
                        scheduleLine = OnShouldStopCapturing();
                        // Both First calls run before any status is changed, so if either finds no
                        // device with this schedule id, nothing is freed and only the warning is
                        // raised.
                        foreach (Scheduler schedule in scheduleLine)
                        {
                            try
                            {
                                card = cards.First(capturing_card => capturing_card.scheduleId == schedule.scheduleId);
                                satellite = satellites.First(satellite_capturing => satellite_capturing.scheduleId == schedule.scheduleId);
                                card.status = CaptureCardStatus.Waiting;
                                satellite.status = SatelliteStatus.Waiting;

                                OnStopCapturing(satellite.number, card.number);
                                // The ids are cleared after the stop event, so the handler still
                                // sees the pair as it was assigned.
                                card.scheduleId = -1;
                                satellite.scheduleId = -1;
                            }
                            catch
                            {
                                OnWarning("There was a problem stopping the capture for schedule_id [" + schedule.scheduleId + "]", ErrorCodes.NoCapturingError, "");
                            }


                        }
                    }
                    catch (MySqlException e)
                    {
                        OnWarning("There was a problem with the database. The service will continue streaming, but will not be able to capture", ErrorCodes.DatabaseError, e.StackTrace);
                    }
                    catch (DatabaseException e)
                    {
                        OnWarning("There was a problem with the database. The service will continue streaming, but will not be able to capture", ErrorCodes.DatabaseError, e.StackTrace);
                    }
                    catch (Exception e)
                    {
                        string error = e.ToString() + Environment.NewLine + e.GetType().ToString(); ;

                        error += Environment.NewLine;
                        error += e.StackTrace;

                        error += Environment.NewLine;
                        error += Environment.NewLine;

                        if (e.InnerException != null)
                        {
                            error += e.InnerException.ToString() + Environment.NewLine + e.InnerException.GetType().ToString();
                            error += Environment.NewLine;
                            error += e.InnerException.StackTrace;
                        }

                        OnError("481> There was a problem with the application" + Environment.NewLine + error, ErrorCodes.ApplicationError, e);
                    }
                }
            }
            catch (MySqlException e)
            {
                OnError("There was a problem with the database. Plase check the connection to the database", ErrorCodes.DatabaseError, e);
            }
            catch (WMEncoderException e)
            {
                OnError("There was a problem with the Windows Media Encoder", ErrorCodes.WMEncoderError, e);
            
            }
            catch (Exception e)
            {
                OnError("503> There was a problem with the application.", ErrorCodes.ApplicationError, e);
            }
        }
    }
}

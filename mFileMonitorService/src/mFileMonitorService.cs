/*
 * Runs a service that starts one FileMover for each configured input, hands every mover all the
 * outputs, and counts what the movers report. OnStart reads the app settings first and then the
 * InputsOutputs section; mover events go to a shared CounterSet or to the Application event log.
 * When reportStatus is on, a status thread sends a copy of the counters over a named pipe about
 * once a second until stopService is set. OnStop sets that event, waits briefly for the status
 * thread, then disposes the movers.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceProcess;
using System.Threading;
using ObleNo.Diagnostics;

namespace mFileMonitorService {
  public class mFileMonitorService : ServiceBase {
    #region Default service variables

    public const bool defaultReportStatus = false;
    public const string defaultStatusPipeName = "mFileMonitorService";
    public const string defaultStatusPipeServer = ".";
    /// <summary>
    /// Milliseconds waited between passes of the status thread.
    /// </summary>
    public const int defaultYieldTime = 10;
    public const string sectionName = "InputsOutputs";

    #endregion

    #region Components

    private System.ComponentModel.IContainer components = null;

    protected override void Dispose (bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent () {
      this.eventLog = new System.Diagnostics.EventLog();
      ((System.ComponentModel.ISupportInitialize)(this.eventLog)).BeginInit();
      this.eventLog.Log = "Application";
      // The default pipe name doubles as event source and service name, so changing that constant
      // renames all three, while the statusPipeName setting changes only the pipe.
      this.eventLog.Source = defaultStatusPipeName;
      this.ServiceName = defaultStatusPipeName;
      ((System.ComponentModel.ISupportInitialize)(this.eventLog)).EndInit();
    }

    #endregion

    #region Service Code

    private EventLog eventLog;
    private Thread thStatusThread;
    /// <summary>
    /// Created in OnStart; the status thread waits on it both as its pause between passes and as
    /// its stop signal.
    /// </summary>
    private ManualResetEvent stopService;
    private List<FileMover> movers = new List<FileMover>();
    /// <summary>
    /// ThreadMonitor is raised once per mover in OnStart and lowered when a mover reports a thread
    /// error and again for each mover disposed in OnStop; ThreadStatus counts the status thread.
    /// </summary>
    private CounterSet Counters = new CounterSet();

    public bool cfgReportStatus;
    public string cfgStatusPipeName;
    public string cfgStatusPipeServer;
    public int cfgYieldTime;

    public mFileMonitorService () {
      this.InitializeComponent();
      this.CanStop = true;
      this.CanShutdown = true;
      this.CanPauseAndContinue = false;
    }

    protected override void OnStart (string[] args) {
      // Settings are read before the status thread starts, since that thread reads the cfg fields
      // without further checks.
      LoadConfiguration();
      stopService = new ManualResetEvent(false);

      // With no InputsOutputs section, GetSection returns null and OnStart throws at
      // section.Outputs.
      InputsOutputs section = (InputsOutputs) ConfigurationManager.GetSection(sectionName);
      Output[] outputs = section.Outputs.Cast<Output>().ToArray();
      foreach (Input input in section.Inputs) {
        FileMover mover = new FileMover(input, outputs);
        Counters.Increment("ThreadMonitor");
        mover.OnFileCreated += (path) => Counters.Increment("CreatedFiles");
        mover.OnFileRenamed += (oldPath, newPath) => Counters.Increment("RenamedFiles");
        mover.OnFileDeleted += (path) => Counters.Increment("DeletedFiles");
        mover.OnFilesystemError += (error) => Error(input.Name + ": " + error.ToString());
        mover.OnProcessingError += (error) => Error(input.Name + ": " + error.ToString());
        // Only a nonzero exit code is reported, with the process's error text; the output text is
        // ignored.
        mover.OnInputFileProcessed += (path, processPath, processArguments, exitCode, processOutput, processError) => {
          if (0 != exitCode)
            Error(input.Name + ": " + processPath + " " + processArguments + " exited with " + exitCode + Environment.NewLine + processError);
        };
        mover.OnThreadError += (error) => {
          Counters.Increment("FatalErrors");
          Counters.Decrement("ThreadMonitor");
          eventLog.WriteEntry(input.Name + ": " + error.ToString(), EventLogEntryType.Error);
        };
        // Monitoring is switched on after every handler is attached, so events raised right away
        // already reach them.
        mover.MonitoringEnabled = true;
        movers.Add(mover);
      }

      thStatusThread = new Thread(ThreadStatus);
      thStatusThread.Start();
    }

    protected override void OnStop () {
      stopService.Set();
      if (thStatusThread.IsAlive)
        thStatusThread.Join(1000);
      foreach (FileMover mover in movers) {
        mover.Dispose();
        Counters.Decrement("ThreadMonitor");
      }
      movers.Clear();
    }

    private void Error (string text) {
      Counters.Increment("Errors");
      eventLog.WriteEntry(text, EventLogEntryType.Warning);
    }

    /// <summary>
    /// <para>StatusThread. Sends a copy of the counters to the status pipe once a second.</para>
    /// </summary>
    private void ThreadStatus () {
      Counters.Increment("ThreadStatus");
      // With reporting off, the thread ends at once and the ThreadStatus counter goes back down.
      if (cfgReportStatus) {
        DateTime lastReportTime = new DateTime(0);
        // WaitOne returns true once stop is set, ending the loop; otherwise it times out after
        // cfgYieldTime, so the default 10 ms gives about 100 passes a second.
        while (!stopService.WaitOne(cfgYieldTime)) {
          try {
            // Zero ticks marks the first pass, which reports at once; later passes report only
            // after more than 1000 ms.
            if (0 == lastReportTime.Ticks || 1000 < (DateTime.Now - lastReportTime).TotalMilliseconds) {
              using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(cfgStatusPipeServer, cfgStatusPipeName, PipeDirection.Out)) {
                // No wait for a monitor: with none listening, TimeoutException skips the report.
                pipeClient.Connect(0);
                new BinaryFormatter().Serialize(pipeClient, Counters.GetCountersCopy());
                pipeClient.Flush();
              }
              // Set only after a report gets through, so with no monitor listening the connect is
              // tried again on every pass.
              lastReportTime = DateTime.Now;
            }
          } catch (System.TimeoutException) {
          } catch (Exception e) {
            // Errors other than a timeout are logged, and the loop goes on.
            eventLog.WriteEntry("StatusThread: " + e.ToString(), EventLogEntryType.Error);
          }
        }
      }
      Counters.Decrement("ThreadStatus");
    }

    #endregion

    #region Configuration

    protected void LoadConfiguration () {
      // Convert.ToBoolean accepts "true" or "false" in any case; other text throws FormatException
      // and OnStart fails, as does a non-numeric yieldTime.
      this.cfgReportStatus = ConfigurationManager.AppSettings["reportStatus"] == null ? defaultReportStatus : Convert.ToBoolean(ConfigurationManager.AppSettings["reportStatus"]);
      this.cfgStatusPipeName = ConfigurationManager.AppSettings["statusPipeName"] == null ? defaultStatusPipeName : ConfigurationManager.AppSettings["statusPipeName"];
      this.cfgStatusPipeServer = ConfigurationManager.AppSettings["statusPipeServer"] == null ? defaultStatusPipeServer : ConfigurationManager.AppSettings["statusPipeServer"];
      this.cfgYieldTime = ConfigurationManager.AppSettings["yieldTime"] == null ? defaultYieldTime : Convert.ToInt32(ConfigurationManager.AppSettings["yieldTime"]);
    }

    #endregion
  }

  internal static class Program {
    /// <summary>
    /// The service's start: the service control manager, or mono-service, runs it from here.
    /// </summary>
    private static void Main () {
      ServiceBase.Run(new mFileMonitorService());
    }
  }
}

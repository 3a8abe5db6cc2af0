/*
 * Watches an input folder through the base monitor and, for each file created or renamed into it,
 * delivers the file to every configured output that names this input or "*". Outputs with a
 * process scheme run a command whose arguments can hold placeholders taken from the file, and may
 * save its standard output or error to a file. Other outputs receive a copy. Results and failures
 * are reported only through the events. The source is deleted afterwards unless the input keeps
 * originals or any output failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

using ObleNo.IO;


namespace mFileMonitorService {
  public class FileMover : FilesystemMonitor {
    public delegate void FilesystemErrorHandler (Exception Error);

    public event FilesystemErrorHandler OnFilesystemError;

    public delegate void InputFileCopiedHandler (string path);

    public event InputFileCopiedHandler OnInputFileCopied;

    public delegate void InputFileDeletedHandler (string path);

    public event InputFileDeletedHandler OnInputFileDeleted;

    public delegate void ProcessingErrorHandler (Exception Error);

    public event ProcessingErrorHandler OnProcessingError;

    public delegate void InputFileProcessingHandler (string path, string processPath, string processArguments);

    public event InputFileProcessingHandler OnInputFileProcessing;

    public delegate void InputFileProcessedHandler (string path, string processPath, string processArguments, int exitCode, string processOutput, string processError);

    public event InputFileProcessedHandler OnInputFileProcessed;

    private Input _input;

    public Input input { get { return _input; } }

    private Output[] _outputs;

    public Output[] outputs { get { return _outputs; } }

    /// <summary>
    /// Subdirectory watching follows the input setting, and both created and renamed files are
    /// routed into the same handler.
    /// </summary>
    public FileMover (Input input, Output[] outputs) : base(input.Path, input.Filter) {
      this._input = input;
      this._outputs = outputs;

      this.IncludeSubdirectories = input.IncludeSubFolders;

      this.OnFileCreated += OnFileCreatedHandler;
      this.OnFileRenamed += OnFileRenamedHandler;
    }

    /// <summary>
    /// A rename counts as a new arrival at its new path, and the old path is ignored.
    /// </summary>
    private void OnFileRenamedHandler (string OldFullPath, string NewFullPath) {
      this.OnFileCreatedHandler(NewFullPath);
    }

    /// <summary>
    /// Replaces each placeholder with a part of the file's path, or with the file's local creation
    /// time or the current time. Numbers are zero-padded, so a month of 3 becomes 03; dates come
    /// out as eight digits (year, month, day) and times as six digits (hour, minute, second).
    /// </summary>
    private static string PathReplacePlaceholders (string subject, string RelativePath, string FullPath) {
      DateTime created = File.GetCreationTime(FullPath);

      return subject.Replace("%input-path%", FullPath)
                    .Replace("%input-relative-path%", RelativePath)
                    .Replace("%input-directory%", System.IO.Path.GetDirectoryName(FullPath))
                    .Replace("%input-file%", System.IO.Path.GetFileName(FullPath))
                    .Replace("%input-file-no-ext%", System.IO.Path.GetFileNameWithoutExtension(FullPath))
                    .Replace("%input-extension%", System.IO.Path.GetExtension(FullPath))
                    .Replace("%input-date%", string.Format("{0:0000}", created.Year) + string.Format("{0:00}", created.Month) + string.Format("{0:00}", created.Day))
                    .Replace("%date%", string.Format("{0:0000}", DateTime.Now.Year) + string.Format("{0:00}", DateTime.Now.Month) + string.Format("{0:00}", DateTime.Now.Day))
                    .Replace("%input-time%", string.Format("{0:00}", created.Hour) + string.Format("{0:00}", created.Minute) + string.Format("{0:00}", created.Second))
                    .Replace("%time%", string.Format("{0:00}", DateTime.Now.Hour) + string.Format("{0:00}", DateTime.Now.Minute) + string.Format("{0:00}", DateTime.Now.Second));
    }

    private void OnFileCreatedHandler (string FullPath) {
      string dir = System.IO.Path.GetDirectoryName(FullPath);

      // The check is a plain string prefix test, so any file whose folder is outside input.Path is
      // reported as an error and dropped.
      if (!dir.StartsWith(input.Path)) {
        if (OnFilesystemError != null)
          OnFilesystemError(new ArgumentException("File " + FullPath + " does not belong to " + input.Path + " base: " + dir));

        return;
      }

      // For input.Path C:\in and file C:\in\a\b.txt the relative path is a\b.txt; the +1 skips the
      // separator after input.Path. A file directly in C:\in keeps just its name.
      string RelativePath = System.IO.Path.GetFileName(FullPath);
      if (input.Path != dir)
        RelativePath = System.IO.Path.Combine(dir.Substring(input.Path.Length+1), System.IO.Path.GetFileName(FullPath));

      // The original is deleted only when every output took it.
      bool failed = false;
      // If no output matches, failed stays false and the file is still deleted when originals are
      // not kept.
      foreach (Output output in outputs.Where((output) => output.InputNames.Contains<string>(input.Name) || output.InputNames.Contains<string>("*")).ToArray<Output>()) {

        if (output.Path.StartsWith("process://") || output.Path.StartsWith("process-output-to-file://") || output.Path.StartsWith("process-error-to-file://")) {
          try {
            string ProcessPath = string.Empty;
            string ProcessArguments = string.Empty;
            string ProcessOutputFilePath = string.Empty;

            int commandStart = output.Path.IndexOf("://") + 3;

            if (output.Path.StartsWith("process://")) {
              string[] parts = output.Path.Substring(commandStart).Split(new char[] { ' ' }, 2);

              ProcessPath = parts[0];

              if (parts.Length > 1)
                ProcessArguments = PathReplacePlaceholders(parts[1], RelativePath, FullPath);
            } else {
              // The first token is the file that receives the captured text, the second is the
              // program, and the remainder is the argument string.
              string[] parts = output.Path.Substring(commandStart).Split(new char[] { ' ' }, 3);

              if (parts.Length < 2)
                throw new ArgumentException("process-output-to-file:// and process-error-to-file:// expects at elast two arguments");

              // ProcessArguments starts as the output file path, so when no third token is given
              // that path becomes the only argument.
              ProcessOutputFilePath = ProcessArguments = PathReplacePlaceholders(parts[0], RelativePath, FullPath);

              // This extra event carries the capture file path with empty process fields and comes
              // before the usual processing event.
              if (OnInputFileProcessing != null)
                OnInputFileProcessing(ProcessOutputFilePath, string.Empty, string.Empty);

              ProcessPath = parts[1];

              if (parts.Length > 2)
                ProcessArguments = PathReplacePlaceholders(parts[2], RelativePath, FullPath);
            }

            if (OnInputFileProcessing != null)
              OnInputFileProcessing(FullPath, ProcessPath, ProcessArguments);

            Process process = new Process();

            process.StartInfo.FileName = ProcessPath;
            process.StartInfo.Arguments = ProcessArguments;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;

            process.Start();

            // Standard error is read alongside, so a process filling either pipe never waits on us.
            System.Threading.Tasks.Task<string> errorRead = process.StandardError.ReadToEndAsync();
            string outputProcess = process.StandardOutput.ReadToEnd();
            string errorProcess = errorRead.Result;

            // Both streams have been read to the end at this point, so waiting for exit cannot
            // stall on a full pipe.
            process.WaitForExit();

            int exitCode = process.ExitCode;

            process.Close();

            // The capture file's folder is created first, File.Create overwrites any earlier file,
            // and the file receives either standard output or standard error, depending on the
            // scheme.
            if (output.Path.StartsWith("process-output-to-file://") || output.Path.StartsWith("process-error-to-file://")) {
              Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ProcessOutputFilePath));
              using (FileStream outFile = File.Create(ProcessOutputFilePath))
                using (StreamWriter sw = new StreamWriter(outFile)) {
                  if (output.Path.StartsWith("process-output-to-file://"))
                    sw.Write(outputProcess);
                  else
                    sw.Write(errorProcess);

                  sw.Close();
                }
            }

            if (OnInputFileProcessed != null)
              OnInputFileProcessed(FullPath, ProcessPath, ProcessArguments, exitCode, outputProcess, errorProcess);
          } catch (Exception ex) {
            // Any exception, including a missing second token, marks the file as failed so it is
            // kept, and the loop moves on to the next output.
            failed = true;
            if (this.OnProcessingError != null)
              this.OnProcessingError(ex);
          }
        } else {
          try {
            string path;

            // With CopyTree the input's subfolder layout is kept under the output; otherwise every
            // file lands flat in output.Path.
            if (output.CopyTree)
              path = System.IO.Path.Combine(output.Path, RelativePath);
            else
              path = System.IO.Path.Combine(output.Path, System.IO.Path.GetFileName(FullPath));

            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));

            // An existing file at the destination is overwritten.
            System.IO.File.Copy(FullPath, path, true);

            if (this.OnInputFileCopied != null)
              this.OnInputFileCopied(FullPath);
          } catch (Exception ex) {
            failed = true;
            if (this.OnFilesystemError != null)
              this.OnFilesystemError(ex);
          }
        }
      }

      if (!input.KeepOriginal && !failed) {
        try {
          // A file that is already gone is skipped without raising the deleted event.
          if (File.Exists(FullPath)) {
            File.Delete(FullPath);

            if (OnInputFileDeleted != null)
              OnInputFileDeleted(FullPath);
          }
        } catch (Exception ex) {
          if (this.OnFilesystemError != null)
            this.OnFilesystemError(ex);
        }
      }
    }
  }
}

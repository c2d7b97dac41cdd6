/*
 * Runs as a Windows service that launches an external start program when started and sends a
 * shutdown command through another program when stopped. After each launch it polls
 * Simpati.IsSimpatiRunning every half second for up to 60 seconds, and it logs whether the
 * expected state was reached. Both callbacks block while they poll. All progress is written
 * through LogMessage, which appends timestamped lines to a file in the SimpatiSys.LogPath folder
 * and renames that file aside once it grows past about 1 MB.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using ObriRa.DALNOLOR.Simpati.Lib.Globals;

namespace ObriRa.DALNOLOR.Simpati.Service
{
    public class SimpatiService : ServiceBase
    {
        private System.ComponentModel.Container _components = null;

        private const string _simpatiStartApplication = "SimStart.exe";
        private const string LogFileName = "SimpatiService.log";
        private readonly string _folderForLog;
        /// <summary>
        /// Milliseconds; shared by the start and stop polling loops, so each waits for at most
        /// about 120 checks at 500 ms apart.
        /// </summary>
        private const int _startStopTimeout = 60000;

        private static void Main()
        {
            Run(new ServiceBase[] { new SimpatiService() });
        }

        public SimpatiService()
        {
            // Read once here; every later LogMessage call writes into this folder.
            _folderForLog = SimpatiSys.LogPath;

            _components = new System.ComponentModel.Container();
            ServiceName = "SimpatiService";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_components != null)
                {
                    _components.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // WorkingDirectory is never set, so the logged path below shows only the bare file
                // name, which Process.Start must resolve by itself.
                ProcessStartInfo procInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    FileName = _simpatiStartApplication,
                    Arguments = "-service",
                    WindowStyle = ProcessWindowStyle.Normal
                };

                LogMessage("OnStart -------------------------------------------------------------------");
                LogMessage("---------------------------------------------------------------------------");
                LogMessage("---------------------------------------------------------------------------");

                LogMessage($"Process: {procInfo.WorkingDirectory}{procInfo.FileName} {procInfo.Arguments}");
                // Dispose frees only this handle to the launched process, which keeps running; the
                // null-conditional covers a start that returns no Process object.
                Process.Start(procInfo)?.Dispose();

                LogMessage("Start up SimpatiService");
                var start = DateTime.Now;
                // Ends as soon as the flag turns true or 60 seconds pass; the check below tells
                // which case occurred.
                while (!Simpati.IsSimpatiRunning && DateTime.Now.Subtract(start).TotalMilliseconds < _startStopTimeout)
                {
                    Thread.Sleep(500);
                }

                // A timeout is only logged; OnStart still returns normally, so the service control
                // manager treats the service as started.
                if (!Simpati.IsSimpatiRunning)
                {
                    LogMessage($"SimpatiService was not started! Timedout {_startStopTimeout}");
                    return;
                }

                LogMessage("SimpatiService started!");
            }
            catch (Exception exc)
            {
                // Exceptions are logged and suppressed here, so a failed launch also leaves the
                // service reported as running.
                Console.WriteLine(exc.Message);
                LogMessage($"EXCEPTION: {exc.Message}");
            }
        }
        protected override void OnStop()
        {
            LogMessage("OnStop -------------------------------------------------------------------");
            LogMessage("--------------------------------------------------------------------------");
            LogMessage("--------------------------------------------------------------------------");

            // OnStop has no try/catch, so an error while starting SimSet propagates out of this
            // method.
            Process.Start(new ProcessStartInfo("SimSet", "-SHUTDOWN")
            {
                WindowStyle = ProcessWindowStyle.Normal
            })?.Dispose();

            LogMessage("Shutdown SimpatiService");
            var start = DateTime.Now;
            // Mirrors the start loop but waits for the flag to turn false.
            while (Simpati.IsSimpatiRunning && DateTime.Now.Subtract(start).TotalMilliseconds < _startStopTimeout)
            {
                Thread.Sleep(500);
            }

            if (Simpati.IsSimpatiRunning)
            {
                LogMessage($"SimpatiService was not stopped! Timedout {_startStopTimeout}");
                return;
            }
            LogMessage("SimpatiService stopped!");
        }

        private void LogMessage(string message)
        {
            StreamWriter sw = null;
            string protFileName = Path.Combine(_folderForLog, LogFileName);
            try
            {
                // Day-month-year-hour-minute-second; the same tag prefixes the log line and names
                // any rolled-over backup file.
                string formatedTimeTag = DateTime.Now.ToString("dd-MM-yyyy-HH-mm-ss");

                if (!Directory.Exists(_folderForLog)) Directory.CreateDirectory(_folderForLog);

                try
                {
                    // The threshold is 1,024,000 bytes; if the rename fails, writing simply
                    // continues into the oversized file.
                    if (File.Exists(protFileName) && new FileInfo(protFileName).Length > 1024000)
                    {
                        try { File.Move(protFileName, protFileName + "_" + formatedTimeTag + ".bak"); }
                        catch { }
                    }
                }
                catch { }

                // Opened in append mode and closed after each message, so no file handle stays
                // open between calls.
                sw = new StreamWriter(protFileName, true);
                sw.WriteLine($"{formatedTimeTag}: {message}");
            }
            catch { }
            finally
            {
                sw?.Close();
            }
        }
    }
}

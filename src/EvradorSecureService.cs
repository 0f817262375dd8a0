/*
 * Runs as a Windows service that launches a server executable two directories above its own base
 * directory and restarts it when it exits. StartWorker starts the process with a service argument
 * and environment variable, and its Exited handler queues a thread-pool item that waits five
 * seconds and calls StartWorker again. The stopping flag and the shared lock end this restart loop
 * once OnStop has killed the worker.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace Evrador
{
    public sealed class EvradorSecureService : ServiceBase
    {
        /// <summary>
        /// Replaced on each restart, and the previous instance is disposed first.
        /// </summary>
        private Process worker;
        private bool stopping;
        private readonly object sync = new object();

        public EvradorSecureService()
        {
            ServiceName = "EvradorSecureService";
            CanStop = true;
            AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            StartWorker();
        }

        private void StartWorker()
        {
            lock (sync)
            {
                // A restart queued before OnStop can still reach this point, so the flag is
                // checked again under the lock.
                if (stopping) return;
                // For a base directory of C:\App\svc\bin\ this resolves to C:\App\Evrador Secure
                // Servidor.exe.
                string executable = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "Evrador Secure Servidor.exe"));
                if (!File.Exists(executable))
                {
                    // From OnStart this fails the service start; from a restart it is caught and
                    // written to the event log.
                    throw new FileNotFoundException("Executável do Evrador não encontrado.", executable);
                }

                ProcessStartInfo psi = new ProcessStartInfo(executable, "--evrador-service");
                // Must be false for EnvironmentVariables to be used.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WorkingDirectory = Path.GetDirectoryName(executable);
                psi.EnvironmentVariables["EVRADOR_WINDOWS_SERVICE"] = "1";
                if (worker != null) worker.Dispose();
                worker = new Process();
                worker.StartInfo = psi;
                // Without this, Exited is never raised and no restart happens; it and the handler are set
                // before Start, so a worker that exits at once is still restarted.
                worker.EnableRaisingEvents = true;
                worker.Exited += delegate
                {
                    // An exit caused by the kill in OnStop returns here, so no restart is queued.
                    if (stopping) return;
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        // Limits a crashing worker to one restart attempt every five seconds.
                        Thread.Sleep(5000);
                        try { StartWorker(); } catch (Exception ex) { EventLog.WriteEntry(ServiceName, ex.ToString(), EventLogEntryType.Error); }
                    });
                };
                worker.Start();
            }
        }

        protected override void OnStop()
        {
            // Taken with StartWorker, so a restart already past its stopping check ends before the kill.
            lock (sync)
            {
                stopping = true;
                try
                {
                    if (worker != null && !worker.HasExited)
                    {
                        worker.Kill();
                    }
                }
                catch { }
                // Errors from the kill, such as the process exiting first, are ignored so that the
                // stop completes.
                if (worker != null) worker.Dispose();
            }
        }

        public static void Main(string[] args)
        {
            // Blocks until the service stops.
            ServiceBase.Run(new EvradorSecureService());
        }
    }
}

/*
 * Keeps one notifier executable running in the user's session for the service, through a lazily
 * created singleton whose constructor starts a background watchdog thread. Start adopts a notifier
 * that is already running or launches a new one as the current user. Stop kills every process with
 * the notifier's name, and Terminate ends the watchdog before stopping. The watchdog wakes every
 * two minutes and restarts the notifier if IsRunning reports it gone. A call to IsAlive restarts
 * that wait without a check, and only the terminate event ends the loop.
 */
using System;
using System.Threading;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using IxneFenLib;

namespace INT127Service
{
    public class NotifierApp
    {
        const string notifierExe = "INT127Notifier.exe";
        /// <summary>
        /// Shared singleton; null until CreateInstance runs, and null again after Terminate.
        /// </summary>
        static NotifierApp instance = null;
        /// <summary>
        /// Static and auto-reset: each Set releases one wait, and a Set made while no one is
        /// waiting stays pending until the next wait consumes it.
        /// </summary>
        static EventWaitHandle isAliveEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// Manual reset, so once Terminate sets it, it stays set and the watchdog loop ends on its
        /// next wait.
        /// </summary>
        private EventWaitHandle terminateEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        private Process notifierProcess = null;
        /// <summary>
        /// True while Start is re-invoking itself after a failed launch, so the nested call does
        /// not retry again; accessed under a lock on the instance.
        /// </summary>
        private bool inRetry = false;
        private Thread restartThread;
        /// <summary>
        /// Watchdog timeout in milliseconds: 1000 * 60 * 2 = 120000, that is two minutes.
        /// </summary>
        static readonly int restartDelay = 1000 * 60 * 2;

        public enum StartResult
        {
            started = 0,
            failed = 1,
            noUserSession = 2,
        }

        /// <summary>
        /// Starts the watchdog at once; as a background thread it does not keep the process alive
        /// on shutdown.
        /// </summary>
        public NotifierApp()
        {
            this.restartThread = new System.Threading.Thread(this.WatchdogThreadFn);
            this.restartThread.IsBackground = true;
            this.restartThread.Start();
        }

        /// <summary>
        /// Returns true whenever it completes, because instance is assigned here if it was null.
        /// </summary>
        static bool CreateInstance()
        {
            if (instance == null)
            {
                instance = new NotifierApp();
            }

            return instance != null;
        }

        /// <summary>
        /// Returns started if a notifier is already tracked or found by name, or if a launch
        /// succeeds and a process with that name is then found; otherwise failed or noUserSession.
        /// </summary>
        public static StartResult Start()
        {
            StartResult result = StartResult.failed;

            if (!CreateInstance())
            {
                throw new Exception("Invalid state");
            }

            if (instance.notifierProcess == null)
            {
                // Adopts a notifier already running under that name instead of launching a second
                // one.
                Process[] results = FindRunningNotifier();
                if (results.Length > 0)
                {
                    instance.notifierProcess = results[0];

                    // Kill extra processes - should not exist, but a failsafe.
                    for (int i = 1; i < results.Length; i++)
                    {
                        try
                        {
                            results[i].Kill();
                            results[i].WaitForExit();
                            results[i].Dispose();
                        }
                        catch (Exception e)
                        {
                        }
                    }

                    result = StartResult.started;
                }
                else
                {
                    // Local snapshot of the instance flag, taken before the launch, decides below
                    // whether this call may retry.
                    bool inRetry = false;
                    // Full path beside the service's base directory, quoted so that spaces in the
                    // path stay one command-line token.
                    string cmd = String.Format("\"{0}\"", System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, notifierExe));

                    lock (instance)
                    {
                        inRetry = instance.inRetry;
                    }

                    try
                    {
                        // Need to run under current user session.
                        // Environment variables from current process will not be passed to target process.
                        // Use IxneFenLib.AppLauncher class.

                        if (AppLauncher.StartProcessAsCurrentUser(cmd, null))
                        {
                            result = StartResult.started;

                            // The launcher reports only success, so the new process is found by
                            // name; if none is found, the launch counts as failed.
                            results = Process.GetProcessesByName(notifierExe.Replace(".exe", ""));
                            if (results.Length > 0)
                            {
                                instance.notifierProcess = results[0];
                            }
                            else
                            {
                                result = StartResult.failed;
                            }
                        }
                        else
                        {
                            result = StartResult.failed;
                        }
                    }
                    catch (NoUserSessionException ex)
                    {
                        // A missing user session is returned as is and never retried.
                        result = StartResult.noUserSession;
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(String.Format("{0} : Failed to start Notifier. error:{1}", MethodBase.GetCurrentMethod().Name, e.Message));

                        // Only the outer call retries, once: it sets the flag, so the nested Start
                        // sees it and, on a second failure, drops any tracked process instead of
                        // recursing.
                        if (!inRetry)
                        {
                            lock (instance)
                            {
                                instance.inRetry = true;
                            }

                            // The retry's result is this call's; a later failure may retry again.
                            result = Start();
                            lock (instance)
                            {
                                instance.inRetry = false;
                            }
                        }
                        else if (instance.notifierProcess != null)
                        {
                            instance.notifierProcess.Dispose();
                            instance.notifierProcess = null;
                        }
                    }
                }
            }
            else
            {
                result = StartResult.started;
            }

            return result;
        }

        /// <summary>
        /// Returns true if any notifier process was found. It disposes the tracked handle first, so
        /// IsRunning and Start afterwards see none.
        /// </summary>
        public static bool Stop()
        {
            bool result = false;

            if (!CreateInstance())
            {
                throw new Exception("Invalid state");
            }

            if (instance.notifierProcess != null)
            {
                instance.notifierProcess.Dispose();
                instance.notifierProcess = null;
            }

            Process[] processes = FindRunningNotifier();
            result = (processes.Length > 0);

            foreach (var process in processes)
            {
                try
                {
                    // Failures to kill, such as a process exiting meanwhile, are swallowed, and
                    // each handle is disposed either way.
                    if (!process.HasExited)
                    {
                        process.Kill();
                        process.WaitForExit();
                    }
                }
                catch (Exception e)
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
            
            return result;
        }
        public static void Terminate()
        {
            // Stop needs an instance; its watchdog is ended before the notifier is stopped, so it
            // cannot launch it again.
            if (CreateInstance())
            {
                instance.terminateEvent.Set();
                instance.restartThread.Join();
                Stop();
                // Cleared so a later Start or Stop builds a fresh instance with a new watchdog.
                instance = null;
            }
        }

        /// <summary>
        /// Matches on the name without its extension, as GetProcessesByName expects; any process
        /// with that name counts.
        /// </summary>
        protected static Process[] FindRunningNotifier()
        {
            return System.Diagnostics.Process.GetProcessesByName(notifierExe.Replace(".exe", ""));
        }

        private void WatchdogThreadFn()
        {
            this.Watchdog();
        }

        /// <summary>
        /// Looks only at the tracked process. If it has exited, the handle is dropped and Stop
        /// kills any leftovers by name, so Start launches a fresh one.
        /// </summary>
        public static bool IsRunning()
        {
            bool running = true;

            if (instance == null)
            {
                running = false;
            }
            else if (instance.notifierProcess == null)
            {
                running = false;
            }
            else if (instance.notifierProcess.HasExited)
            {
                instance.notifierProcess.Dispose();
                instance.notifierProcess = null;
                Stop();

                running = false;
            }

            return running;
        }

        /// <summary>
        /// Index 0 is terminate and index 1 is the IsAlive signal; only a timeout leads to a
        /// liveness check and a restart.
        /// </summary>
        private void Watchdog()
        {
            EventWaitHandle[] handles = new EventWaitHandle[] { this.terminateEvent, NotifierApp.isAliveEvent };
            int retValue = -1;

            do
            {
                // WaitAny returns the lowest signalled index, so terminate wins if both are set.
                retValue = EventWaitHandle.WaitAny(handles, NotifierApp.restartDelay);

                switch (retValue)
                {
                    case 0:     // Terminate
                    case 1:     // NotifierIsRunning signal
                        break;
                    case WaitHandle.WaitTimeout:
                        {
                            bool isDead = !NotifierApp.IsRunning();

                            if (isDead)
                            {
                                // Start's result is ignored; a failure is simply tried again after
                                // the next timeout.
                                NotifierApp.Start();
                            }

                            break;
                        }
                    default:
                        break;
                }

            } while (retValue != 0);
        }

        /// <summary>
        /// Releases the watchdog's current wait without a check, so its next liveness check comes a
        /// full two minutes later.
        /// </summary>
        public static void IsAlive()
        {
            isAliveEvent.Set();
        }
    }
}

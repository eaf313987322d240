/*
 * Runs as a Windows service that coordinates one "target" dock NIC with the machine's primary
 * wired and WiFi NICs, optionally moving the primary MAC onto the target ("pass-thru") and
 * disabling the primaries. OnStart registers for device notifications, opens a named pipe to a
 * notifier app and starts a background thread that finds the NICs and applies the saved mode.
 * Device arrivals and removals are queued and handled in OnDeviceEvent, while MAC swaps run on
 * their own threads; both take controlLock and share the state and status objects. Status goes out
 * as JSON over the pipe, and pipe commands query status or toggle pass-thru.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using ACDeviceLib;
using CyriBex;
using IxneFenLib;
using INT127Pipes;
using INT127Logs;
using System.Management;
using Microsoft.Win32;
using System.Runtime.InteropServices;
#pragma warning disable 0168, 0219

namespace INT127Service
{
    public class INT127Service : ServiceBase
    {
        /// <summary>
        /// Standard dispose pattern: managed components are released only on an explicit Dispose
        /// (disposing true), then ServiceBase cleans up its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets up event-log output so the three libraries share one ServiceLogger. Any exception
        /// during this setup is swallowed, so the service object is still created but serviceLogger
        /// may then be null.
        /// </summary>
        public INT127Service()
        {
            // Must run first: it creates INT127ServiceEventLog, which the logger setup below
            // configures, and subscribes OnDeviceEvent to deviceEvents.
            InitializeComponent();
            try
            {
                INT127Logs.EventLog.SetupLogs();
                INT127ServiceEventLog.Source = INT127Logs.EventLog.serviceEventSourceName;
                INT127ServiceEventLog.Log = INT127Logs.EventLog.logName;
                serviceLogger = new ServiceLogger(INT127ServiceEventLog);
                IxneFenLib.Logger.Init(serviceLogger);
                CyriBex.PipesLib.InitLogger(serviceLogger);
                ACDeviceLib.DevicesLib.InitLogger(serviceLogger);
            }
            catch (Exception ex)
            {
            }
        }

        private delegate int ServiceControlCallbackEx(int control, int eventType, IntPtr eventData, IntPtr context);

        protected override void OnStart(string[] args)
        {
            // Reports StartPending with a 100000 ms (100 s) wait hint directly through
            // SetServiceStatus, giving the service control manager room while notifications and
            // pipes are set up.
            IxneFenLib.Win32.ServiceStatus serviceStatus = new IxneFenLib.Win32.ServiceStatus();
            serviceStatus.dwCurrentState = IxneFenLib.Win32.ServiceState.StartPending;
            serviceStatus.dwWaitHint = 100000;
            IxneFenLib.Win32.SetServiceStatus(ServiceHandle, ref serviceStatus);

            // Device notification registration also installs ServiceControlHandler as the
            // service's control handler, so later Stop, Shutdown and device-change controls arrive
            // there.
            RegisterForDeviceNotifications();
            RegisterForWlanNotifications();

            // The "Enabled" registry value sets the initial pass-thru mode: nonzero turns it on, 0
            // turns it off, and if ReadSubkey returns false status.EnablePassThru keeps its
            // default.
            int keyValue = 0;
            if (registry.ReadSubkey(keyEnablePassThru, out keyValue, 0))
            {
                status.EnablePassThru = (keyValue != 0);
            }

            // The pipe server is started before the NIC thread, so the pipe exists before
            // DoInitialize restarts the notifier and before any swap tries to send status.
            StartPipes();
            // NoService is cleared before NIC setup starts in the background.
            status.State = status.State & ~INT127Status.ServiceState.NoService;
            // NIC discovery and the initial swap can block for many seconds (DoSwapMac joins its
            // worker, EnableAdapter can wait up to 10 s), so they run on a background thread and
            // OnStart reports Running without waiting for them. OnStop joins this thread.
            initializeThread = new System.Threading.Thread(InitializeThreadFn);
            initializeThread.IsBackground = true;
            initializeThread.Start();
            serviceStatus.dwCurrentState = IxneFenLib.Win32.ServiceState.Running;
            IxneFenLib.Win32.SetServiceStatus(ServiceHandle, ref serviceStatus);

            Logger.LogInfo(string.Format("{0}.{1} : Started", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Turns pass-thru off for shutdown without changing the reported mode: updateStatus false
        /// makes the swap worker put status.EnablePassThru back, and wait false returns at once.
        /// Because OnStop has already set shuttingDown, DoSwapMac neither joins nor sends status
        /// here.
        /// </summary>
        protected void RestoreNicsAtShutdown()
        {
            DoSwapMac(false, false, false);
        }

        protected override void OnStop()
        {
            // shuttingDown is set before anything else so StartPipes, OnPayloadReceived,
            // OnConnectionChanged and DoSwapMac see the stop in progress; without it a pipe
            // disconnect during stop would recreate the pipe and relaunch the notifier.
            IxneFenLib.Win32.ServiceStatus serviceStatus = new IxneFenLib.Win32.ServiceStatus();
            shuttingDown = true;
            serviceStatus.dwCurrentState = IxneFenLib.Win32.ServiceState.StopPending;
            serviceStatus.dwWaitHint = 100000;
            IxneFenLib.Win32.SetServiceStatus(ServiceHandle, ref serviceStatus);
            // Each dwCheckPoint increment followed by SetServiceStatus tells the service control
            // manager the stop is still progressing within the 100 s hint.
            serviceStatus.dwCheckPoint += 1;
            IxneFenLib.Win32.SetServiceStatus(ServiceHandle, ref serviceStatus);
            RestoreNicsAtShutdown();
            deviceEvents.Terminate();
            if (serverPipe != null)
            {
                serverPipe.ShuttingDown = shuttingDown;
            }
            try
            {
                // Asks the notifier to exit over the pipe, then terminates it directly; any
                // exception from either is ignored so the stop sequence continues.
                NamedPipes.SendCommand(serverPipe, INT127Command.ServiceCommand.Terminate, 0);
                NotifierApp.Terminate();
            }
            catch (Exception ex)
            {
            }
            serviceStatus.dwCheckPoint += 1;
            IxneFenLib.Win32.SetServiceStatus(ServiceHandle, ref serviceStatus);
            // Device notifications are unregistered and NoService is raised in status before
            // waiting for the startup thread.
            UnregisterForWlanNotifications();
            UnregisterForDeviceNotifications();
            status.State = status.State | INT127Status.ServiceState.NoService;
            try
            {
                // Signals terminateEvent and waits for the startup thread to end; if OnStart never
                // ran, initializeThread is null and the resulting exception is swallowed like any
                // other.
                terminateEvent.Set();
                initializeThread.Join();
            }
            catch (Exception ex)
            {
            }
            try
            {
                // The pipe is stopped late so the Terminate command above could still be sent
                // through it.
                StopPipes();
            }
            catch (Exception ex)
            {
            }
            serviceStatus.dwCheckPoint += 1;
            IxneFenLib.Win32.SetServiceStatus(ServiceHandle, ref serviceStatus);
            // Wlan cleanup and the final Stopped report come last, after the startup thread has
            // been joined and the pipe stopped.
            ACDeviceLib.Wlan.Cleanup();
            Logger.LogInfo(string.Format("{0}.{1} : Stopped", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name));
            serviceStatus.dwCurrentState = IxneFenLib.Win32.ServiceState.Stopped;
            IxneFenLib.Win32.SetServiceStatus(ServiceHandle, ref serviceStatus);
        }

        /// <summary>
        /// Accepts every power event without acting on it; returning true also means no power query
        /// is refused.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            return true;
        }

        /// <summary>
        /// Starts the notifier app when a user session becomes active (logon, console or remote
        /// connect, unlock) and stops it when the session goes away or locks; other reasons are
        /// ignored.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            if ((changeDescription.Reason == SessionChangeReason.SessionLogon) ||
                (changeDescription.Reason == SessionChangeReason.ConsoleConnect) ||
                (changeDescription.Reason == SessionChangeReason.RemoteConnect) ||
                (changeDescription.Reason == SessionChangeReason.SessionUnlock))
            {
                RunNotifierApp();
            }
            else if ((changeDescription.Reason == SessionChangeReason.SessionLogoff) ||
                      (changeDescription.Reason == SessionChangeReason.ConsoleDisconnect) ||
                      (changeDescription.Reason == SessionChangeReason.RemoteDisconnect) ||
                      (changeDescription.Reason == SessionChangeReason.SessionLock))
            {
                StopNotifierApp();
            }
        }

        /// <summary>
        /// Creates a fresh NamedPipeServer on the shared pipe name unless the service is stopping.
        /// disconnecting is cleared first so the next client disconnect can trigger another reset.
        /// A failed Start is only logged, and serverPipe still refers to the unstarted server.
        /// </summary>
        protected void StartPipes()
        {
            if (!shuttingDown)
            {
                disconnecting = false;
                serverPipe = new NamedPipeServer(NamedPipes.PipeName);
                serverPipe.PayloadReceived += OnPayloadReceived;
                serverPipe.ConnectionChanged += OnConnectionChanged;
                if (!serverPipe.Start())
                {
                    Logger.LogError(string.Format("{0}.{1} : Start Notifier pipes failed", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name));
                }
            }
        }

        /// <summary>
        /// ConnectionChanged is unhooked before Stop so a disconnect raised while stopping does not
        /// reach OnConnectionChanged and start another reset. serverPipe is nulled so SendStatus
        /// sends nothing until StartPipes runs again.
        /// </summary>
        protected void StopPipes()
        {
            if (serverPipe != null)
            {
                serverPipe.ConnectionChanged -= OnConnectionChanged;
                serverPipe.Stop();
                serverPipe = null;
            }
        }

        /// <summary>
        /// A successful start clears disconnecting, re-arming OnConnectionChanged; a failure is
        /// logged; any other StartResult is left alone.
        /// </summary>
        protected void RunNotifierApp()
        {
            NotifierApp.StartResult res = NotifierApp.Start();
            if (res == NotifierApp.StartResult.started)
            {
                disconnecting = false;
            }
            else if (res == NotifierApp.StartResult.failed)
            {
                Logger.LogError(string.Format("{0}.{1} : Notifier failed to start", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name));
            }
        }

        protected void StopNotifierApp()
        {
            NotifierApp.Stop();
        }



        /// <summary>
        /// Takes adapters from primaryNics only when no primary is set yet and the list is
        /// non-empty. Entry 0 becomes the primary and entry 1, if present, the alternate. With a
        /// wired and a WiFi NIC found, the wired one is primary and WiFi the alternate; with only a
        /// WiFi NIC, that WiFi NIC is the primary.
        /// </summary>
        private void FindPrimaryNic(bool inStartup = false)
        {
            if ((state.PrimaryState.Adapter == null) && (0 < primaryNics.Count))
            {
                QuavazoNic nicDevice = primaryNics[0];
                QuavazoNic nicDevice2 = (1 < primaryNics.Count) ? primaryNics[1] : null;
                if (nicDevice != null)
                {
                    state.PrimaryState.Adapter = nicDevice;
                    status.State = status.State & ~INT127Status.ServiceState.PrimaryAdapterNotFound;
                    state.RefreshPrimaryNic();
                    // A WiFi primary is marked connected even when IsConnected is false.
                    if (nicDevice.IsConnected || nicDevice.IsWiFiNic())
                    {
                        state.PrimaryState.Connection = NicState.NicConnection.connected;
                    }
                    else
                    {
                        state.PrimaryState.Connection = NicState.NicConnection.disconnected;
                    }
                }
                else if (inStartup)
                {
                    status.State = status.State | INT127Status.ServiceState.PrimaryAdapterNotFound;
                    Logger.LogError(string.Format("{0}.{1} : Unable to locate primary NIC", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name));
                }
                if (nicDevice2 != null)
                {
                    state.AltPrimaryState.Adapter = nicDevice2;
                }
                if (state.PrimaryState.Adapter != null)
                {
                    // The primary's MAC is persisted, and state.PrimaryMACAddress is filled only
                    // if empty, so a MAC already recorded there stays the address later passed to
                    // the target. The DeviceID is written only when it differs from the stored
                    // one.
                    string savedDeviceID = string.Empty;
                    if (!string.IsNullOrEmpty(state.PrimaryState.Adapter.MACAddress))
                    {
                        WritePrimaryMacToReg(state.PrimaryState.Adapter.MACAddress);
                        if (string.IsNullOrEmpty(state.PrimaryMACAddress))
                        {
                            state.PrimaryMACAddress = state.PrimaryState.Adapter.MACAddress;
                        }
                    }
                    registry.ReadSubkey(keyPrimaryDeviceID, out savedDeviceID, string.Empty);
                    if (state.PrimaryState.Adapter.DeviceID != savedDeviceID)
                    {
                        registry.WriteSubkey(keyPrimaryDeviceID, state.PrimaryState.Adapter.DeviceID);
                    }
                }
                // During startup the DoSwapMac calls in ConfigureNicsAtStartup send status, so
                // only later calls send it from here.
                if (!inStartup)
                {
                    SendStatus();
                }
            }
        }

        /// <summary>
        /// Chooses the target NIC only when none is set. At startup the saved dock DeviceID is
        /// tried first; otherwise, or if that NIC no longer qualifies, QuavazoNic.FindTargetNic
        /// picks one. The chosen adapter is enabled, its link state sampled and its DeviceID
        /// persisted; when connected it is marked in status and, outside startup, may trigger a
        /// swap.
        /// </summary>
        private void FindTargetNic(bool inStartup = false)
        {
            string lockedDeviceID = string.Empty;
            if (state.TargetState.Adapter == null)
            {
                if (inStartup)
                {
                    // At startup the dock NIC saved in the registry is preferred, provided it is
                    // still a Quavazo NIC in an accepted connection state. A status of 0
                    // (disconnected) gets it enabled.
                    registry.ReadSubkey(keyDockDeviceID, out lockedDeviceID, regUnknown);
                    if (lockedDeviceID != regUnknown)
                    {
                        QuavazoNic candidateNic = QuavazoNic.FindNic(lockedDeviceID);
                        if ((candidateNic != null) && candidateNic.IsQuavazoNic())
                        {
                            // NetConnectionStatus is the WMI Win32_NetworkAdapter code, and the
                            // accepted set is 0, 2, 5 and 7. Example: a saved NIC reporting 7
                            // becomes the target as is, one reporting 0 becomes the target and is
                            // enabled, and one reporting 1 is skipped so the fallback search below
                            // runs.
                            int connectionStatus = candidateNic.Get<int>("NetConnectionStatus");
                            if (aValidNetworkConnectionStatus.Contains(connectionStatus))
                            {
                                state.TargetState.Adapter = candidateNic;
                                if (connectionStatus == networkConnectionStatusDisconnected)
                                {
                                    candidateNic.Enable();
                                }
                            }
                        }
                    }
                }
                if (state.TargetState.Adapter == null)
                {
                    state.TargetState.Adapter = QuavazoNic.FindTargetNic();
                }
                if (state.TargetState.Adapter != null)
                {
                    // Enabled unconditionally, then given 500 ms before IsConnected is read so the
                    // link state has time to settle.
                    state.TargetState.Adapter.Enable();
                    Thread.Sleep(500);
                    state.TargetState.Connection = (state.TargetState.Adapter.IsConnected ? NicState.NicConnection.connected : NicState.NicConnection.disconnected);
                    // The stored dock ID is read again for the comparison below, which persists
                    // the current target's DeviceID when it differs.
                    registry.ReadSubkey(keyDockDeviceID, out lockedDeviceID, regUnknown);
                    CheckTargetId(state.TargetState.Adapter, !inStartup);

                    if (lockedDeviceID != state.TargetState.Adapter.DeviceID)
                    {
                        registry.WriteSubkey(keyDockDeviceID, state.TargetState.Adapter.DeviceID);
                    }
                    if (state.TargetState.Connection == NicState.NicConnection.connected)
                    {
                        MarkTarget(true);
                        // Outside startup, a connected target with pass-thru on gets the primary
                        // MAC through an unwaited swap, unless a swap is already active, no
                        // primary MAC is known, or the target already shows that MAC. At startup
                        // ConfigureNicsAtStartup runs the swap instead.
                        if (!inStartup && !state.SwapMACActive)
                        {
                            if (status.EnablePassThru && !string.IsNullOrEmpty(state.PrimaryMACAddress) && state.TargetState.Adapter.MACAddress != state.PrimaryMACAddress)
                            {
                                DoSwapMac(true, false, false);
                            }
                        }
                    }
                }
                else if (inStartup)
                {
                    MarkTarget(false);
                    Logger.LogWarn(string.Format("{0}.{1} : Unable to locate Target NIC", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name));
                }
            }
        }

        /// <summary>
        /// A NIC qualifies as a primary candidate only if WMI reports it as a physical adapter and
        /// its PNPDeviceID passes IsHardwareDeviceName; null returns false.
        /// </summary>
        internal bool IsValidPrimaryNic(QuavazoNic nic)
        {
            bool retval = false;
            if ((nic != null))
            {
                bool isPhysicalAdapter = nic.Get<bool>("PhysicalAdapter");
                bool IsValidName = NicDevice.IsHardwareDeviceName(nic.PNPDeviceID);
                if (isPhysicalAdapter && IsValidName)
                    retval = true;
            }
            return retval;
        }
        /// <summary>
        /// Rebuilds primaryNics with at most two entries: the first qualifying non-USB, non-WiFi
        /// NIC, then the first qualifying WiFi NIC, each loop stopping at its first match. Clearing
        /// first keeps repeated calls from piling up adapters.
        /// </summary>
        protected void GetPrimaryNicList()
        {
            primaryNics.Clear();
            NicDeviceList nicList = new NicDeviceList();
            foreach (NicDevice device in nicList.Children)
            {
                QuavazoNic nic = new QuavazoNic(device);
                if ((!NicDevice.IsUsbDeviceName(nic.PNPDeviceID)) && !(nic.IsWiFiNic()))
                {
                    if (IsValidPrimaryNic(nic))
                    {
                        primaryNics.Add(nic);
                        break;
                    }
                }
            }
            foreach (NicDevice device in nicList.Children)
            {
                QuavazoNic nic = new QuavazoNic(device);
                if (nic.IsWiFiNic())
                {
                    if (IsValidPrimaryNic(nic))
                    {
                        primaryNics.Add(nic);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Order matters: the primary is found before the target so PrimaryMACAddress is known when
        /// FindTargetNic and the swap below compare or pass it. When primary, target and primary
        /// MAC are all present, the saved pass-thru mode is applied with a waited swap.
        /// </summary>
        protected void ConfigureNicsAtStartup()
        {
            bool swapResult = false;
            GetPrimaryNicList();
            FindPrimaryNic(/*inStartup*/ true);
            FindTargetNic(/*inStartup*/ true);

            if ((state.PrimaryState.Adapter != null) && (state.TargetState.Adapter != null) && !string.IsNullOrEmpty(state.PrimaryMACAddress))
            {
                if (status.EnablePassThru)
                {
                    swapResult = DoSwapMac(/* Enable */ true, /*updateStatus*/ true, /*wait*/ true);
                }
                else
                {
                    swapResult = DoSwapMac(/* Enable */ false, /*updateStatus*/ true, /*wait*/ true);
                }
            }
            // Fallback when no swap ran or it reported failure. With pass-thru on and a target
            // present the enable swap is tried again. Otherwise a restore runs with updateStatus
            // false, so status.EnablePassThru ends as it was: pass-thru saved as on but no target
            // found gives DoSwapMac(false, false, true), whose worker sets the flag false for the
            // restore and then back to true.
            if (!swapResult)
            {
                if (status.EnablePassThru && state.TargetState.Adapter != null)
                {
                    DoSwapMac(/* Enable */ true, /*updateStatus*/ true, /*wait*/ true);
                }
                else
                {
                    DoSwapMac(/* Enable */ false, /*updateStatus*/ false, /*wait*/ true);
                }
            }
        }

        /// <summary>
        /// Restarts the notifier (stop, then start) before configuring NICs; SendStatus only sends
        /// while NotifierApp.IsRunning, so the swaps' status reports need it running.
        /// </summary>
        private void DoInitialize()
        {
            StopNotifierApp();
            RunNotifierApp();
            ConfigureNicsAtStartup();
        }

        private void InitializeThreadFn()
        {
            DoInitialize();
        }

        /// <summary>
        /// Installs ServiceControlHandler through RegisterServiceCtrlHandlerEx and registers the
        /// service handle for device-interface notifications of all classes. The callback is kept
        /// in deviceNotificationCallback so the delegate stays reachable while native code can call
        /// it. Returns true only when a notification handle was obtained.
        /// </summary>
        protected bool RegisterForDeviceNotifications()
        {
            bool retVal = false;
            int flags = IxneFenLib.Win32.DEVICE_NOTIFY_SERVICE_HANDLE | IxneFenLib.Win32.DEVICE_NOTIFY_ALL_INTERFACE_CLASSES;

            deviceNotificationCallback = ServiceControlHandler;
            IxneFenLib.Win32.RegisterServiceCtrlHandlerEx(ServiceName, deviceNotificationCallback, IntPtr.Zero);

            // Register for device notifications
            IxneFenLib.Win32.DEV_BROADCAST_DEVICEINTERFACE DeviceInterface = default(IxneFenLib.Win32.DEV_BROADCAST_DEVICEINTERFACE);
            // With DEVICE_NOTIFY_ALL_INTERFACE_CLASSES the filter's class GUID is not used, so a
            // zeroed DEV_BROADCAST_DEVICEINTERFACE with only size and type set is enough. The
            // unmanaged copy is needed only for the registration call and is freed right after it.
            int DevBroadcastDeviceInterfaceSize = Marshal.SizeOf(DeviceInterface);
            IntPtr DevBroadcastDeviceInterfacePtr = default(IntPtr);
            DeviceInterface.dbcc_size = DevBroadcastDeviceInterfaceSize;
            DeviceInterface.dbcc_devicetype = IxneFenLib.Win32.DBT_DEVTYP_DEVICEINTERFACE;

            DevBroadcastDeviceInterfacePtr = Marshal.AllocHGlobal(DevBroadcastDeviceInterfaceSize);
            Marshal.StructureToPtr(DeviceInterface, DevBroadcastDeviceInterfacePtr, true);
            deviceNotificationHandle = IxneFenLib.Win32.RegisterDeviceNotification(ServiceHandle, DevBroadcastDeviceInterfacePtr, flags);
            retVal = (deviceNotificationHandle != IntPtr.Zero);

            // Free our various IntPtr's
            Marshal.FreeHGlobal(DevBroadcastDeviceInterfacePtr);

            if (deviceNotificationHandle == IntPtr.Zero)
            {
                IxneFenLib.Logger.LogError(string.Format("{0}.{1} : RegisterDeviceNotification failed, error={2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, Marshal.GetLastWin32Error()));
            }

            return retVal;
        }

        /// <summary>
        /// Unregisters once and zeroes the handle, so a second call does nothing.
        /// </summary>
        protected void UnregisterForDeviceNotifications()
        {
            if (IntPtr.Zero != deviceNotificationHandle)
            {
                IxneFenLib.Win32.UnregisterDeviceNotification(deviceNotificationHandle);
                deviceNotificationHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Receives the controls sent to the service once RegisterServiceCtrlHandlerEx has
        /// installed it. Stop and Shutdown go to ServiceBase.Stop, which runs OnStop. Device events
        /// are turned into a device name and queued as arrival or removal; other device event types
        /// and other controls are ignored. Returns 0 in every case.
        /// </summary>
        protected int ServiceControlHandler(int _control, int _eventType, IntPtr eventData, IntPtr context)
        {
            IxneFenLib.Win32.ServiceControl control = (IxneFenLib.Win32.ServiceControl)_control;
            IxneFenLib.Win32.ServiceEvent eventType = (IxneFenLib.Win32.ServiceEvent)_eventType;

            if ((IxneFenLib.Win32.ServiceControl.Stop == control) ||
                (IxneFenLib.Win32.ServiceControl.Shutdown == control))
            {
                Stop();
            }
            else if (IxneFenLib.Win32.ServiceControl.DeviceEvent == control)
            {
                string deviceName = ACDeviceLib.NicDevice.GetDeviceNameFromDeviceEvent(eventData);
                switch (eventType)
                {
                    case IxneFenLib.Win32.ServiceEvent.DeviceArrival:
                        OnDeviceArrival(deviceName);
                        break;
                    case IxneFenLib.Win32.ServiceEvent.DeviceRemoveComplete:
                        OnDeviceRemoval(deviceName);
                        break;
                }
            }

            return 0;
        }

        /// <summary>
        /// Handles a client message unless stopping. JsonPayload splits it into a class name and a
        /// JSON body; only INT127Command is acted on: QueryStatus sends status back and
        /// EnablePassThru applies cmd.Setting. Other class names are logged as a warning, and any
        /// exception while parsing or acting is logged rather than passed back to the pipe server.
        /// </summary>
        protected void OnPayloadReceived(object sender, EventArgs e)
        {
            PayloadEventArgs eArgs = (PayloadEventArgs)e;
            if (!shuttingDown)
            {
                NotifierApp.IsAlive();

                string payload = string.Empty;
                string className = JsonPayload.JsonClassFromPayload(eArgs.Payload, ref payload);
                try
                {
                    if (className == "INT127Command")
                    {
                        var cmd = INT127Command.CreateInstance(payload);
                        switch (cmd.Command)
                        {
                            case INT127Command.ServiceCommand.QueryStatus:
                                SendStatus();
                                break;
                            case INT127Command.ServiceCommand.EnablePassThru:
                                SetPassThru(cmd.Setting);
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        Logger.LogWarn(string.Format("{0}.{1} : received unexpected payload ({2})", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, className));
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(string.Format("{0}.{1} : exception: {2}\n{3}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message, ex.StackTrace.ToString()));
                }
            }
        }

        public static NicDevice FindNic(string DeviceID)
        {
            return QuavazoNic.FindNic(DeviceID);
        }

        protected bool IsNicDevice(string devname)
        {
            return QuavazoNic.FindNic(devname) != null;
        }

        /// <summary>
        /// Mirrors the target's link into status: connected clears DockDisconnected and reports the
        /// target's current MAC, disconnected sets the flag and blanks the MAC. The connected
        /// branch reads state.TargetState.Adapter, so callers set the target before passing true.
        /// </summary>
        protected void MarkTarget(bool connected)
        {
            if (connected)
            {
                // Target is connected.
                status.State = status.State & ~INT127Status.ServiceState.DockDisconnected;
                status.CurrentMac = state.TargetState.Adapter.MACAddress;
            }
            else
            {
                // Target is not connected.
                status.State = status.State | INT127Status.ServiceState.DockDisconnected;
                status.CurrentMac = string.Empty;
            }
        }

        /// <summary>
        /// An invalid device instance counts as no NIC without any lookup.
        /// </summary>
        protected bool IsNicDevice(IxneFenLib.SetupApi.DEVINST devinst)
        {
            bool retval = false;
            if (IxneFenLib.Win32.INVALID_HANDLE_VALUE != devinst.devnode)
            {
                NicDevice nicDevice = QuavazoNic.FindNic(devinst);
                retval = (nicDevice != null);
            }
            return retval;
        }

        /// <summary>
        /// Processes one queued device event under controlLock: it resolves the event to a Quavazo
        /// network adapter, maps that to the primary, alternate or target state, counts events
        /// until that state's final count is reached, and then performs the transition. Events that
        /// map to no adapter state, or to devices failing the filter below, change nothing.
        /// </summary>
        protected void OnDeviceEvent(object sender, EventArgs e)
        {
            DeviceEvent deviceEvent = ((e != null) && (((DeviceEventArgs)e).deviceEvent != null)) ? ((DeviceEventArgs)e).deviceEvent : null;

            if (deviceEvent != null)
            {
                bool haveControlLock = false;
                try
                {
                    // An AbandonedMutexException still grants ownership of a Mutex, so
                    // haveControlLock is set true; any other failure leaves it false and the event
                    // is processed without the lock.
                    controlLock.WaitOne();
                    haveControlLock = true;
                }
                catch (AbandonedMutexException ame)
                {
                    haveControlLock = true;
                }
                catch (Exception ex1)
                {
                    Logger.LogError(string.Format("{0}.{1} : Exception = {2},\n{3}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex1.Message, ex1.StackTrace));
                }
                QuavazoNic nicDevice = null;
                // While there is no target, an arriving device is looked up by name or else built
                // from its device instance. A Quavazo NIC different from the last target is
                // enabled here; nothing is enabled if no target was ever seen (LastTargetNic null)
                // or the same NIC came back.
                if ((deviceEvent.Type == DeviceEvent.DeviceEventType.arrival) && (state.TargetState.Adapter == null))
                {
                    nicDevice = QuavazoNic.FindNic(deviceEvent.Device);
                    if (nicDevice == null)
                    {
                        IxneFenLib.SetupApi.DEVINST di = NicDevice.DevInstFromName(deviceEvent.Device);
                        if (IxneFenLib.Win32.INVALID_HANDLE_VALUE != di.devnode)
                        {
                            nicDevice = new QuavazoNic(di);
                        }
                    }
                    if ((nicDevice != null) && nicDevice.IsQuavazoNic() && (state.TargetState.Adapter == null) && (state.LastTargetNic != null) && !Object.Equals(state.LastTargetNic, nicDevice))
                    {
                            nicDevice.Enable();
                    }
                }

                // Otherwise the event is matched by PNP device ID against the adapters already
                // held, in the order primary, alternate, target.
                if (nicDevice == null)
                {
                    if ((state.PrimaryState.Adapter != null) && state.PrimaryState.Adapter.MatchesPNPDeviceID(deviceEvent.Device))
                    {
                        nicDevice = state.PrimaryState.Adapter;
                    }
                    else if ((state.AltPrimaryState.Adapter != null) && state.AltPrimaryState.Adapter.MatchesPNPDeviceID(deviceEvent.Device))
                    {
                        nicDevice = state.AltPrimaryState.Adapter;
                    }
                    else if ((state.TargetState.Adapter != null) && state.TargetState.Adapter.MatchesPNPDeviceID(deviceEvent.Device))
                    {
                        nicDevice = state.TargetState.Adapter;
                    }
                }

                // Last resort for events no held adapter matches: a NIC is built from the device
                // instance so the filter below can test it.
                if (nicDevice == null)
                {
                    IxneFenLib.SetupApi.DEVINST di = NicDevice.DevInstFromName(deviceEvent.Device);
                    if (IxneFenLib.Win32.INVALID_HANDLE_VALUE != di.devnode)
                    {
                        nicDevice = new QuavazoNic(di);
                    }
                }
                // Acts only on WMI Win32_NetworkAdapter devices that are Quavazo NICs. Other
                // hardware events are dropped here after the lock is taken.
                if ((nicDevice != null) &&
                    nicDevice.ClassPath.ClassName.Contains("Win32_NetworkAdapter") &&
                    nicDevice.IsQuavazoNic())
                {
                    NicState adapterState = null;
                    // A Quavazo NIC arriving while a different target is held replaces it: the
                    // command becomes surprise and both counters restart, so the surprise handling
                    // below treats this arrival as the first step of a connect. The same NIC, or
                    // one arriving with no target set, simply becomes the target.
                    if ((deviceEvent.Type == DeviceEvent.DeviceEventType.arrival) && nicDevice.IsQuavazoNic())
                    {
                        if ((state.TargetState.Adapter != null) && !Object.Equals(state.TargetState.Adapter, nicDevice))
                        {
                            state.TargetState.Command = NicState.NicCommand.surprise;
                            state.TargetState.Adapter = nicDevice;
                            state.TargetState.RemovalEventCount = 0;
                            state.TargetState.ArrivalEventCount = 0;
                            CheckTargetId(nicDevice, true);
                            adapterState = state.TargetState;
                        }
                        else if ((state.TargetState.Adapter == null) || Object.Equals(state.TargetState.Adapter, nicDevice))
                        {
                            state.TargetState.Adapter = nicDevice;
                            CheckTargetId(nicDevice, true);
                            adapterState = state.TargetState;
                        }
                    }
                    if (adapterState == null)
                    {
                        if ((state.PrimaryState.Adapter != null) && Object.Equals(state.PrimaryState.Adapter, nicDevice))
                        {
                            adapterState = state.PrimaryState;
                        }
                        else if ((state.AltPrimaryState.Adapter != null) && Object.Equals(state.AltPrimaryState.Adapter, nicDevice))
                        {
                            adapterState = state.AltPrimaryState;
                        }
                        else if ((state.TargetState.Adapter != null) && Object.Equals(state.TargetState.Adapter, nicDevice))
                        {
                            adapterState = state.TargetState;
                        }
                    }

                    if (adapterState != null)
                    {
                        // Check if we activated device and need to reset event counts
                        if (adapterState.Command == NicState.NicCommand.surprise)
                        {
                            if (deviceEvent.Type == DeviceEvent.DeviceEventType.removal)
                            {
                                adapterState.RemovalEventCount = 0;
                            }
                            else
                            {
                                adapterState.ArrivalEventCount = 0;
                            }
                            adapterState.Command = (deviceEvent.Type == DeviceEvent.DeviceEventType.arrival) ? NicState.NicCommand.connect : NicState.NicCommand.disconnect;
                        }
                        // Bump event count
                        if (deviceEvent.Type == DeviceEvent.DeviceEventType.removal)
                        {
                            if (adapterState.Connection != NicState.NicConnection.disconnected)
                            {
                                adapterState.RemovalEventCount = 0;
                            }
                            adapterState.RemovalEventCount += 1;
                        }
                        else
                        {
                            if (adapterState.Connection != NicState.NicConnection.connected)
                            {
                                adapterState.ArrivalEventCount = 0;
                            }
                            adapterState.ArrivalEventCount += 1;
                        }

                        // Only the event whose count equals FinalRemovalEventCount or
                        // FinalArrivalEventCount performs the transition; other events just update
                        // counters. The adapter is refreshed first, the primary through
                        // RefreshPrimaryNic.
                        if ((deviceEvent.Type == DeviceEvent.DeviceEventType.removal && adapterState.RemovalEventCount == adapterState.FinalRemovalEventCount)
                            || (deviceEvent.Type == DeviceEvent.DeviceEventType.arrival && adapterState.ArrivalEventCount == adapterState.FinalArrivalEventCount))
                        {
                            // Final event: refresh adapter info and perform state transition etc
                            if (Object.Equals(state.PrimaryState, adapterState))
                            {
                                state.RefreshPrimaryNic();
                            }
                            else if (adapterState.Adapter != null)
                            {
                                adapterState.Adapter.Refresh();
                            }

                            if (deviceEvent.Type == DeviceEvent.DeviceEventType.removal)
                            {
                                if (Object.Equals(adapterState, state.PrimaryState))
                                {
                                    if ((adapterState.Adapter != null) && string.IsNullOrEmpty(adapterState.Adapter.MACAddress))
                                    {
                                        state.RefreshPrimaryNic();
                                    }
                                }
                                else if (Object.Equals(adapterState, state.TargetState))
                                {
                                    // When the target goes away, the primaries are re-enabled
                                    // unless the target's command is reset, which marks the
                                    // disable/enable cycle EnableAdapter starts itself. Either way
                                    // the target slot is cleared and kept in LastTargetNic, and
                                    // status shows the dock disconnected and is sent; the
                                    // following arrival sets the target again.
                                    if (adapterState.Command != NicState.NicCommand.reset)
                                    {
                                        EnableAdapter(state.PrimaryState, NicState.NicCommand.connect, false);
                                        if (state.AltPrimaryState.Adapter != null)
                                        {
                                            EnableAdapter(state.AltPrimaryState, NicState.NicCommand.connect, false);
                                        }
                                    }
                                    state.LastTargetNic = state.TargetState.Adapter;
                                    state.TargetState.Adapter = null;
                                    MarkTarget(false);
                                    SendStatus();
                                }
                                // Signalling adapterDisconnectedEvent releases an EnableAdapter
                                // call waiting on this adapter's disconnect; Connection and
                                // Command are recorded after it.
                                adapterState.adapterDisconnectedEvent.Set();
                                adapterState.Connection = NicState.NicConnection.disconnected;
                                adapterState.Command = NicState.NicCommand.disconnect;
                            }
                            else if (deviceEvent.Type == DeviceEvent.DeviceEventType.arrival)
                            {
                                // A final primary arrival clears PrimaryAdapterNotFound; status is
                                // sent only when no swap is active.
                                if (Object.Equals(adapterState, state.PrimaryState))
                                {
                                    status.State = status.State & ~INT127Status.ServiceState.PrimaryAdapterNotFound;
                                    if (!state.SwapMACActive)
                                    {
                                        SendStatus();
                                    }
                                }
                                else if (Object.Equals(adapterState, state.TargetState))
                                {
                                    // Target just arrived on unlocked port
                                    MarkTarget(true);
                                    state.RefreshPrimaryNic();

                                    // Clearing SwapMACActive here marks the swap finished; until
                                    // it is cleared, DoSwapMac treats any further swap request as
                                    // already done.
                                    if (state.SwapMACActive)
                                    {
                                        state.SwapMACActive = false;
                                    }
                                    if (state.PrimaryState.Adapter == null)
                                    {
                                        Logger.LogError(string.Format("{0}.{1} : Primary NIC is null", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name));
                                    }
                                    else if (this.status.EnablePassThru)
                                    {
                                        // Enable Pass Thru
                                        // Only enable pass thru without swapping mac if target is already showing primary mac
                                        if (adapterState.Adapter.MACAddress != state.PrimaryMACAddress)
                                        {
                                            if (!string.IsNullOrEmpty(state.PrimaryMACAddress))
                                            {
                                                if (haveControlLock)
                                                {
                                                    try
                                                    {
                                                        controlLock.ReleaseMutex();
                                                    }
                                                    catch { }
                                                    haveControlLock = false;
                                                }
                                                Thread bgThread = new Thread(delegate ()
                                                {
                                                    DoSwapMac(/* Enable */ true, /*updateStatus*/ true, /*wait*/ false);
                                                });
                                                bgThread.Start();
                                                Thread.Sleep(500);
                                            }
                                        }
                                        else
                                        {
                                            // The target already shows the primary MAC, so the
                                            // primary adapter's blank MAC is filled from the saved
                                            // value and both primaries are disabled without
                                            // waiting.
                                            if (string.IsNullOrEmpty(state.PrimaryState.Adapter.MACAddress))
                                            {
                                                state.PrimaryState.Adapter.MACAddress = state.PrimaryMACAddress;
                                            }
                                            this.EnableAdapter(AdapterId.primary, NicState.NicCommand.disconnect, false);
                                            if (state.AltPrimaryState.Adapter != null)
                                            {
                                                this.EnableAdapter(AdapterId.primary2, NicState.NicCommand.disconnect, false);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Disable Pass Thru
                                        // Only disable pass thru without swapping mac if target is already showing target mac
                                        if (adapterState.Adapter.MACAddress == state.PrimaryMACAddress)
                                        {
                                            if (!string.IsNullOrEmpty(state.PrimaryMACAddress))
                                            {
                                                if (haveControlLock)
                                                {
                                                    try
                                                    {
                                                        controlLock.ReleaseMutex();
                                                    }
                                                    catch { }
                                                    haveControlLock = false;
                                                }
                                                Thread bgThread = new Thread(delegate ()
                                                {
                                                    DoSwapMac(/* Enable */false, /*updateStatus*/true, /*wait*/true);
                                                });
                                                bgThread.Start();
                                            }
                                            else
                                            {
                                                // Reached when the target MAC and PrimaryMACAddress
                                                // compared equal while PrimaryMACAddress is null or
                                                // empty, so both are null or both are empty.
                                                Logger.LogError(string.Format("{0}.{1} : Primary MAC invalid on Target arrival with Pass Through enabled", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name));
                                            }
                                        }
                                        else
                                        {
                                            state.RefreshPrimaryNic();
                                            this.EnableAdapter(AdapterId.primary, NicState.NicCommand.connect, false);
                                            if (state.AltPrimaryState.Adapter != null)
                                            {
                                                this.EnableAdapter(AdapterId.primary2, NicState.NicCommand.connect, false);
                                            }
                                        }
                                    }
                                    SendStatus();
                                }

                                // A WiFi adapter gets EnableWiFi on each final arrival, whichever
                                // role it holds.
                                if (adapterState.Adapter.IsWiFiNic())
                                {
                                    adapterState.Adapter.EnableWiFi();
                                }

                                // Signals waiters on the connect and records connected; this runs
                                // for primary, alternate and target alike.
                                adapterState.adapterConnectedEvent.Set();
                                adapterState.Connection = NicState.NicConnection.connected;
                                adapterState.Command = NicState.NicCommand.connect;
                            }
                        }
                    }
                }
                // Releases the lock unless a pass-thru branch already gave it up; releasing a
                // Mutex the thread does not own throws, which the empty catch absorbs.
                if (haveControlLock)
                {
                    try
                    {
                        controlLock.ReleaseMutex();
                    }
                    catch { }
                    haveControlLock = false;
                }
            }
        }

        /// <summary>
        /// Only hardware device names are queued; deviceEvents raises DeviceEvent, which
        /// InitializeComponent wires to OnDeviceEvent.
        /// </summary>
        protected void OnDeviceArrival(string deviceName)
        {
            if (ACDeviceLib.NicDevice.IsHardwareDeviceName(deviceName))
            {
                // any type (PCI NIC, USB NIC, docking station NIC...)
                deviceEvents.PushEvent(new DeviceEvent(DeviceEvent.DeviceEventType.arrival, deviceName));
            }
        }

        protected void OnDeviceRemoval(string deviceName)
        {
            if (ACDeviceLib.NicDevice.IsHardwareDeviceName(deviceName))
            {
                // any type (PCI NIC, USB NIC, docking stations NIC...)
                deviceEvents.PushEvent(new DeviceEvent(DeviceEvent.DeviceEventType.removal, deviceName));
            }        
        }

        /// <summary>
        /// Always returns true so it can sit in the &amp;&amp; chain of the reset case and add a
        /// 500 ms pause between disable and enable.
        /// </summary>
        private bool Delay(int waitTime)
        {
            Thread.Sleep(waitTime);
            return true;
        }

        /// <summary>
        /// Applies one command to an adapter state. Both event counters are reset first so
        /// OnDeviceEvent counts the events this change triggers from zero, and the matching wait
        /// handle is reset before acting so an earlier signal cannot end the wait. With wait true
        /// the call blocks up to waitForDeviceChange (10000 ms) for OnDeviceEvent's final event.
        /// Afterwards Connection is switching if the device call succeeded and unknown otherwise,
        /// and the return value reports that result.
        /// </summary>
        internal bool EnableAdapter(NicState adapterState, NicState.NicCommand command, bool wait = true)
        {
            bool retVal = false;
            if (adapterState != null)
            {
                adapterState.RemovalEventCount = 0;
                adapterState.ArrivalEventCount = 0;
                if (adapterState.Adapter != null)
                {
                    QuavazoNic dev = adapterState.Adapter;

                    try
                    {
                        switch (command)
                        {
                            case NicState.NicCommand.connect:
                                adapterState.adapterConnectedEvent.Reset();
                                if (retVal = dev.Enable())
                                {
                                    adapterState.Command = NicState.NicCommand.connect;
                                }
                                if (wait)
                                {
                                    adapterState.adapterConnectedEvent.WaitOne(waitForDeviceChange);
                                }
                                break;
                            case NicState.NicCommand.disconnect:
                                adapterState.adapterDisconnectedEvent.Reset();
                                if (retVal = dev.Disable())
                                {
                                    adapterState.Command = NicState.NicCommand.disconnect;
                                }
                                if (wait)
                                {
                                    adapterState.adapterDisconnectedEvent.WaitOne(waitForDeviceChange);
                                }
                                break;
                            // reset disables, pauses 500 ms and enables again; Command becomes
                            // reset only if both steps succeed, and OnDeviceEvent uses that value
                            // to skip re-enabling the primaries on the resulting target removal.
                            // With wait true only the reconnect is awaited.
                            case NicState.NicCommand.reset:
                                adapterState.adapterConnectedEvent.Reset();
                                adapterState.adapterDisconnectedEvent.Reset();
                                if ((retVal = dev.Disable()) && Delay(500))
                                {
                                    if (retVal = dev.Enable())
                                    {
                                        adapterState.Command = NicState.NicCommand.reset;
                                    }
                                }
                                if (wait)
                                {
                                    adapterState.adapterConnectedEvent.WaitOne(waitForDeviceChange);
                                }
                                break;
                            // restore behaves like connect and leaves Command set to connect.
                            case NicState.NicCommand.restore:
                                adapterState.adapterConnectedEvent.Reset();
                                if (retVal = dev.Enable())
                                {
                                    adapterState.Command = NicState.NicCommand.connect;
                                }
                                if (wait)
                                {
                                    adapterState.adapterConnectedEvent.WaitOne(waitForDeviceChange);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from the device calls are logged only while the service is
                        // not stopping.
                        if (!shuttingDown)
                        {
                            Logger.LogWarn(string.Format("{0}.{1} : Exception = {2},\n{3}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message, ex.StackTrace));
                        }
                    }
                }
                else
                {
                    Logger.LogError(string.Format("{0}.{1}({2},{3}) : invalid Adapter", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name,
                        (adapterState != null) && (adapterState.Adapter != null) ? adapterState.Adapter.Name : "??", command.ToString()));
                }
                if (retVal)
                {
                    adapterState.Connection = NicState.NicConnection.switching;
                }
                else
                {
                    adapterState.Connection = NicState.NicConnection.unknown;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Maps primary, primary2 and target to the primary, alternate and target states; any other
        /// value logs a warning and returns false.
        /// </summary>
        internal bool EnableAdapter(AdapterId adapter, NicState.NicCommand command, bool wait = true)
        {
            bool retVal = false;
            NicState adapterState = null;
            switch (adapter)
            {
                case AdapterId.primary:
                    adapterState = state.PrimaryState;
                    break;
                case AdapterId.primary2:
                    adapterState = state.AltPrimaryState;
                    break;
                case AdapterId.target:
                    adapterState = state.TargetState;
                    break;
                default:
                    break;
            }
            if (adapterState != null)
            {
                retVal = EnableAdapter(adapterState, command, wait);
            }
            else
            {
                Logger.LogWarn(string.Format("{0}.{1} : invalid adapterId = {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, adapter.ToString()));
            }
            return retVal;
        }

        /// <summary>
        /// Runs a MAC swap on a new thread. enable true passes state.PrimaryMACAddress to the
        /// target's SwapMac, disables the primaries and resets the target; enable false calls the
        /// target's SwapMac with null (skipped with no target), re-enables the primaries and resets
        /// the target. The worker holds controlLock while issuing these commands, and the caller
        /// joins it only when wait is true and the service is not stopping, then sends status.
        /// </summary>
        protected bool DoSwapMac(bool enable, bool updateStatus, bool wait)
        {
            bool retVal = false;
            bool haveControlLock = false;
            // Captured before the worker changes status.EnablePassThru, so the updateStatus false
            // path can put it back.
            bool origEnablePassThru = this.status.EnablePassThru;
            Thread swapThread = new Thread(delegate ()
            {
                List<WaitHandle> wh = new List<WaitHandle>();
                try
                {
                    // The zero-timeout probe takes the mutex when it is free. Only when another
                    // holder has it is that logged and the next WaitOne blocks until it is free.
                    if (!controlLock.WaitOne(0))
                    {
                        Logger.LogError(string.Format("{0}.{1} : controlLock in use", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name));
                        controlLock.WaitOne();
                    }
                    haveControlLock = true;
                }
                catch (AbandonedMutexException ame)
                {
                    Logger.LogError(string.Format("{0}.{1}-{2} : Exception = {3},\n{4}", MethodBase.GetCurrentMethod().DeclaringType.Name, new StackFrame(0, true).GetFileLineNumber(), MethodBase.GetCurrentMethod().Name, ame.Message, ame.StackTrace));
                    haveControlLock = true;
                }
                // One swap at a time: while SwapMACActive is true (cleared by OnDeviceEvent on a
                // final target arrival), the worker releases the lock and reports success without
                // touching any adapter. Otherwise it resets the shared state, marks the swap
                // active and stores the requested mode in status.
                if (!state.SwapMACActive)
                {
                    state.ResetState();

                    state.SwapMACActive = true;
                    status.EnablePassThru = enable;

                    // A missing primary, or a missing target when enabling, ends the swap here
                    // with retVal false; SwapMACActive stays set in this case as well.
                    if ((state.PrimaryState.Adapter == null) || (enable && (state.TargetState.Adapter == null)))
                    {
                        Logger.LogError(string.Format("{0}.{1} : Invalid state", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name));
                    }
                    // Swap Primary NIC and Dock NIC MAC Addresses
                    else if (enable)
                    {
                        if (state.TargetState.Adapter.SwapMac(state.PrimaryMACAddress, false))
                        {
                            // Disconnect the Primary
                            this.EnableAdapter(state.PrimaryState, NicState.NicCommand.disconnect, false);
                            wh.Add(state.PrimaryState.adapterDisconnectedEvent);
                            if (state.AltPrimaryState.Adapter != null)
                            {
                                this.EnableAdapter(state.AltPrimaryState, NicState.NicCommand.disconnect, false);
                                wh.Add(state.AltPrimaryState.adapterDisconnectedEvent);
                            }

                            // Improve probability MAC Address change has taken affect before Primary becomes visible again
                            EnableAdapter(state.TargetState, NicState.NicCommand.reset, false);
                            wh.Add(state.TargetState.adapterConnectedEvent);
                            retVal = true;
                        }
                        else
                        {
                            Logger.LogError(string.Format("{0}.{1} : SwapMac failed", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name));
                        }
                    }
                    else
                    {
                        // Restore both primary & dock MAC addresses if dock is attached
                        if ((state.TargetState.Adapter == null) || state.TargetState.Adapter.SwapMac((NicDevice)null, false))
                        {
                            this.EnableAdapter(state.PrimaryState, NicState.NicCommand.connect, false);
                            wh.Add(state.PrimaryState.adapterConnectedEvent);

                            if (state.AltPrimaryState.Adapter != null)
                            {
                                this.EnableAdapter(state.AltPrimaryState, NicState.NicCommand.connect, false);
                                wh.Add(state.AltPrimaryState.adapterConnectedEvent);
                            }
                            if (state.TargetState.Adapter != null)
                            {
                                // Refresh to pick up updated dock macaddr
                                EnableAdapter(state.TargetState, NicState.NicCommand.reset, false);
                                wh.Add(state.TargetState.adapterConnectedEvent);
                            }
                            retVal = true;
                        }
                        else
                        {
                            Logger.LogError(string.Format("{0}.{1} : SwapMac failed", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name));
                        }
                    }
                    // The lock is released right after issuing the adapter commands, before their
                    // device events arrive, so OnDeviceEvent can take it and finish the
                    // transitions those commands start.
                    if (haveControlLock)
                    {
                        try
                        {
                            controlLock.ReleaseMutex();
                            haveControlLock = false;
                        }
                        catch (Exception ex)
                        {
                            if (!shuttingDown)
                            {
                                Logger.LogWarn(string.Format("{0}.{1} : Exception = {2},\n{3}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message, ex.StackTrace));
                            }
                            haveControlLock = false;
                        }
                    }
                    // During shutdown the worker waits on startedEvent for up to
                    // waitForSwapToComplete (25000 ms) before ending.
                    if (shuttingDown)
                    {
                        this.startedEvent.WaitOne(waitForSwapToComplete);
                        retVal = true;
                    }
                    // With updateStatus false the lock is taken again only to put
                    // status.EnablePassThru back to its value from before the call, so the
                    // adapters change without changing the reported mode.
                    if (!updateStatus)
                    {
                        if (!haveControlLock)
                        {
                            try
                            {
                                controlLock.WaitOne();
                                haveControlLock = true;
                            }
                            catch (AbandonedMutexException ame)
                            {
                                Logger.LogError(string.Format("{0}.{1}-{2} : Exception = {3},\n{4}", MethodBase.GetCurrentMethod().DeclaringType.Name, new StackFrame(0, true).GetFileLineNumber(), MethodBase.GetCurrentMethod().Name, ame.Message, ame.StackTrace));
                                haveControlLock = true;
                            }
                        }
                        this.status.EnablePassThru = origEnablePassThru;
                        if (haveControlLock)
                        {
                            try
                            {
                                controlLock.ReleaseMutex();
                                haveControlLock = false;
                            }
                            catch (Exception ex)
                            {
                                if (!shuttingDown)
                                {
                                    Logger.LogWarn(string.Format("{0}.{1} : Exception = {2},\n{3}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message, ex.StackTrace));
                                }
                                haveControlLock = false;
                            }
                        }
                    }
                }
                else
                {
                    controlLock.ReleaseMutex();
                    retVal = true;
                }
            });
            // The caller's retVal is the same variable the worker writes. With wait true and not
            // stopping it is read after Join; otherwise it is read while the worker may still be
            // running, so false there does not show that the swap failed. SendStatus runs after
            // Join when waiting, or right away when not.
            swapThread.Start();
            if (!shuttingDown)
            {
                if (wait)
                {
                    swapThread.Join();
                }

                SendStatus();
            }

            if (wait && !retVal)
            {
                Logger.LogWarn(string.Format("{0}.{1} : failed", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name));
            }
            return retVal;
        }

        /// <summary>
        /// Nonzero means on, 0 means off.
        /// </summary>
        private void SetPassThru(int setting, bool updateReg = true)
        {
            SwitchPassThru(setting != 0, updateReg);
        }

        /// <summary>
        /// Switches pass-thru on a worker thread. Nothing happens if the value is already current,
        /// if there is no primary, or if enabling with no target. Otherwise an unwaited swap is
        /// started and, when updateReg is true, the new value is saved to the "Enabled" registry
        /// value read by OnStart. With updateReg false the caller joins the worker; with true it
        /// waits 500 ms and sends status.
        /// </summary>
        private void SwitchPassThru(bool newValue, bool updateReg = true)
        {
            Thread passThruThread = new Thread(delegate ()
            {
                if (newValue != status.EnablePassThru)
                {
                    if (state.PrimaryState.Adapter == null)
                    {
                        Logger.LogWarn(string.Format("{0}.{1} : null == state.PrimaryState.Adapter", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name));
                        return;
                    }
                    if (state.TargetState.Adapter == null && newValue)
                    {
                        Logger.LogWarn(string.Format("{0}.{1} : null == state.TargetState.Adapter", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name));
                        return;
                    }

                    this.DoSwapMac(newValue, true, false);
                    if (updateReg)
                    {
                        registry.WriteSubkey(keyEnablePassThru, newValue ? 1 : 0);
                    }
                }
            });
            passThruThread.Start();
            if (!updateReg)
            {
                passThruThread.Join();
            }
            else
            {
                Thread.Sleep(500);
                SendStatus();
            }
        }

        protected void SendStatus()
        {
            // Status is dropped unless a pipe exists and the notifier is running. The pipe is read
            // once, as a pipe reset may clear serverPipe meanwhile.
            NamedPipeServer pipe = serverPipe;
            if ((pipe != null) && NotifierApp.IsRunning())
            {
                pipe.SendMessage(status.ToJson());
            }
        }

        /// <summary>
        /// Same as the overload above, but sends the given status object instead of the shared one.
        /// </summary>
        protected void SendStatus(INT127Status toSend)
        {
            NamedPipeServer pipe = serverPipe;
            if ((pipe != null) && NotifierApp.IsRunning())
            {
                pipe.SendMessage(toSend.ToJson());
            }
        }

        /// <summary>
        /// On the first client disconnect outside shutdown, sets disconnecting so repeated
        /// disconnect events start only one reset, and runs the reset on a background thread rather
        /// than inside the pipe server's event. disconnecting is cleared again by StartPipes or a
        /// successful RunNotifierApp.
        /// </summary>
        protected void OnConnectionChanged(object sender, EventArgs e)
        {
            ConnectionEventArgs eArgs = (ConnectionEventArgs)e;
            if (!eArgs.IsConnected && !disconnecting && !shuttingDown)
            {
                disconnecting = true;
                Logger.LogWarn(string.Format("{0}.{1} : Client disconnected", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name));
                Thread resetThread = new Thread(PipeResetThreadFn);
                resetThread.IsBackground = true;
                resetThread.Start();
            }
        }

        private void PipeResetThreadFn()
        {
            DoResetPipes();
        }

        /// <summary>
        /// Recreates the pipe server, then restarts the notifier unless the service began stopping
        /// meanwhile; StartPipes itself does nothing once shuttingDown is set.
        /// </summary>
        protected void DoResetPipes()
        {
            StopPipes();
            StartPipes();
            StopNotifierApp();
            if (!shuttingDown)
            {
                RunNotifierApp();
            }
        }

        protected void RegisterForWlanNotifications()
        {
        }

        protected void UnregisterForWlanNotifications()
        {
            NicDevice.WlanRegisterNotification(null, IntPtr.Zero);
        }

        public void OnWlanNotification(ref IxneFenLib.Win32.WLAN_NOTIFICATION_DATA pData, IntPtr pVoid)
        {
            int iSource = pData.NotificationSource;

            if (iSource == IxneFenLib.Win32.WLAN_ACM_NOTIFICATION_SOURCE)
            {
                IxneFenLib.Win32.WLAN_NOTIFICATION_ACM iACMCode = (IxneFenLib.Win32.WLAN_NOTIFICATION_ACM)pData.NotificationCode;
            }
        }



        /// <summary>
        /// Writes the MAC only when it is non-empty and differs from the stored value, so finding
        /// the same primary again does not rewrite the registry.
        /// </summary>
        internal static void WritePrimaryMacToReg(string primaryMac)
        {
            if (!string.IsNullOrEmpty(primaryMac))
            {
                string savedPrimaryMac = ReadPrimaryMacFromReg();
                if (savedPrimaryMac != primaryMac)
                {
                    registry.WriteSubkey(keyPrimaryMac, primaryMac);
                }
            }
        }

        /// <summary>
        /// Updates the stored dock DeviceID to this NIC's ID when both are non-empty and differ. A
        /// value never stored reads as "&lt;Unknown&gt;", which is non-empty and differs from any
        /// real ID, so the first target seen gets saved.
        /// </summary>
        internal void CheckTargetId(QuavazoNic nicDevice, bool locked = false)
        {
            string targetID = (nicDevice != null) ? nicDevice.DeviceID : string.Empty;
            if (!string.IsNullOrEmpty(targetID))
            {
                string savedTargetID = string.Empty;
                registry.ReadSubkey(keyDockDeviceID, out savedTargetID, regUnknown);
                if (!string.IsNullOrEmpty(savedTargetID) && (savedTargetID != targetID))
                {
                    registry.WriteSubkey(keyDockDeviceID, targetID);
                }
            }
        }

        /// <summary>
        /// Returns the stored primary MAC, or an empty string when ReadSubkey falls back to its
        /// default.
        /// </summary>
        internal static string ReadPrimaryMacFromReg()
        {
            string retval = string.Empty;
            registry.ReadSubkey(keyPrimaryMac, out retval, string.Empty);
            return retval;
        }

        /// <summary>
        /// Sets up the event log component, enables the power and session-change callbacks
        /// (OnPowerEvent, OnSessionChange), names the service and connects deviceEvents to
        /// OnDeviceEvent.
        /// </summary>
        private void InitializeComponent()
        {
            this.INT127ServiceEventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.INT127ServiceEventLog)).BeginInit();
            // 
            // INT127Service
            // 
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.ServiceName = "INT127Service";
            ((System.ComponentModel.ISupportInitialize)(this.INT127ServiceEventLog)).EndInit();
            deviceEvents.DeviceEvent += OnDeviceEvent;

        }

        /// <summary>
        /// Timeouts in milliseconds: 25000 for the shutdown wait in DoSwapMac and 10000 for
        /// EnableAdapter waits.
        /// </summary>
        private static readonly int defaultWaitForSwapToComplete = 25000;
        private static readonly int defaultWaitForDeviceChange = 10000;
        private static readonly int waitForSwapToComplete = defaultWaitForSwapToComplete;
        private static readonly int waitForDeviceChange = defaultWaitForDeviceChange;
        /// <summary>
        /// Registry value names under the INT127Registry rooted at HKEY_LOCAL_MACHINE; regUnknown
        /// is the default returned when no dock ID has been stored.
        /// </summary>
        private static readonly string keyPrimaryDeviceID = @"Primary NIC\DeviceID";
        private static readonly string keyDockDeviceID = @"Dock NIC\DeviceID";
        private static readonly string regUnknown = "<Unknown>";
        private static readonly string keyPrimaryMac = @"Primary NIC\MAC";
        private static readonly string keyEnablePassThru = @"Enabled";
        private static INT127Registry registry = new INT127Registry(RegistryHive.LocalMachine, null);

        /// <summary>
        /// Selects which NicState the AdapterId overload of EnableAdapter acts on.
        /// </summary>
        internal enum AdapterId
        {
            primary = 1,
            target = 2,
            primary2 = 3
        };

        /// <summary>
        /// Win32_NetworkAdapter NetConnectionStatus codes; FindTargetNic accepts a saved dock NIC
        /// at startup only when its status is one of these four.
        /// </summary>
        internal static int networkConnectionStatusDisconnected = 0;
        internal static int networkConnectionStatusConnected = 2;
        internal static int networkConnectionStatusHardwareDisabled = 5;
        internal static int networkConnectionStatusMediaDisconnected = 7;
        private static readonly int[] aValidNetworkConnectionStatus = new int[] { networkConnectionStatusDisconnected, networkConnectionStatusConnected, networkConnectionStatusHardwareDisabled, networkConnectionStatusMediaDisconnected };

        private System.ComponentModel.IContainer components;
        private System.Diagnostics.EventLog INT127ServiceEventLog;
        private IxneFenLib.Win32.ServiceControlHandlerEx deviceNotificationCallback;
        private IntPtr deviceNotificationHandle = IntPtr.Zero;
        private ServiceLogger serviceLogger;
        /// <summary>
        /// status is what gets serialized to JSON for the notifier; state holds the adapter
        /// bookkeeping that OnDeviceEvent and DoSwapMac update.
        /// </summary>
        private INT127Status status = new INT127Status();
        private INT127State state = new INT127State();
        private Thread initializeThread;
        private EventWaitHandle terminateEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        private DeviceEventsList deviceEvents = new DeviceEventsList();
        /// <summary>
        /// Unnamed, so it serializes only within this process: OnDeviceEvent and the DoSwapMac
        /// workers take it around adapter changes. A Mutex belongs to the thread that acquired it,
        /// which is why each thread releases what it took itself.
        /// </summary>
        private Mutex controlLock = new Mutex();
        private NamedPipeServer serverPipe;
        /// <summary>
        /// disconnecting guards pipe resets (set by OnConnectionChanged, cleared by StartPipes and
        /// RunNotifierApp); shuttingDown is set by OnStop and checked by the pipe, payload and swap
        /// paths.
        /// </summary>
        private bool disconnecting = false;
        private bool shuttingDown = false;
        /// <summary>
        /// Filled by GetPrimaryNicList; FindPrimaryNic makes index 0 the primary and index 1 the
        /// alternate.
        /// </summary>
        private List<QuavazoNic> primaryNics = new List<QuavazoNic>();
        /// <summary>
        /// Auto-reset event that DoSwapMac workers wait on during shutdown.
        /// </summary>
        private EventWaitHandle startedEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
    }
}

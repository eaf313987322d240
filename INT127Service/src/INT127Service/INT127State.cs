/*
 * Keeps the adapter state the service works with, and delivers device arrival and removal events
 * in order on a background thread. INT127State holds a NicState each for the primary, alternate
 * primary and target adapters, plus the pass-through flag and the primary MAC address, which is
 * cached in a static field and persisted through INT127Service. DeviceEventsList queues
 * DeviceEvent items from any thread and raises its DeviceEvent handler for each one on its own
 * worker thread until Terminate is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Threading;
using System.ServiceProcess;

using ACDeviceLib;
using IxneFenLib;

using Microsoft.Win32;

namespace INT127Service
{
    /// <summary>
    /// Per-adapter record of the adapter object, its connection state, the last command and arrival
    /// and removal counters. Both events are manual-reset, so once Set they stay signalled for
    /// every waiter until ResetState or another Reset clears them.
    /// </summary>
    class NicState
    {
        internal enum NicConnection
        {
            unknown = -1,
            disconnected,
            connected,
            switching
        }

        internal enum NicCommand
        {
            surprise = -1,
            connect,
            disconnect,
            reset,
            restore
        }

        private QuavazoNic adapter = null;
        private NicConnection connection = NicConnection.unknown;
        private NicCommand command = NicCommand.surprise;

        internal EventWaitHandle adapterConnectedEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        internal EventWaitHandle adapterDisconnectedEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

        private int arrivalEventCount = 0;
        private int removalEventCount = 0;

        /// <summary>
        /// Static, so one copy is shared by all NicState instances; both thresholds are 1.
        /// </summary>
        static readonly int finalArrivalEventCount = 1;
        static readonly int finalRemovalEventCount = 1;

        internal QuavazoNic Adapter { get { return adapter; } set { adapter = value; } }
        internal NicConnection Connection { get { return connection; } set {  connection = value; } }
        internal NicCommand Command { get { return command; } set { command = value; } }
        internal int ArrivalEventCount { get { return arrivalEventCount; } set { arrivalEventCount = value; } }
        internal int RemovalEventCount { get { return removalEventCount; } set { removalEventCount = value; } }
        internal int FinalArrivalEventCount { get { return finalArrivalEventCount; } }
        internal int FinalRemovalEventCount { get { return finalRemovalEventCount; } }
    }

    class INT127State
    {
        private bool passThruActive = false;
        /// <summary>
        /// Static, so the cached MAC is shared by all INT127State instances and is not cleared by
        /// ResetState.
        /// </summary>
        private static string primaryMACAddress = null;
        private QuavazoNic lastTargetNic = null;

        private NicState primaryState = new NicState();
        private NicState primary2State = new NicState();
        private NicState targetState = new NicState();
        
        internal NicState PrimaryState { get { return primaryState; } }
        internal NicState AltPrimaryState { get { return primary2State; } }
        internal NicState TargetState { get { return targetState; } }

        internal bool SwapMACActive { get { return passThruActive; } set { passThruActive = value; } }

        /// <summary>
        /// Clears only the pass-through flag and the six events; adapters, connection states,
        /// counters and the cached MAC keep their values.
        /// </summary>
        internal void ResetState()
        {
            passThruActive = false;
            PrimaryState.adapterConnectedEvent.Reset();
            PrimaryState.adapterDisconnectedEvent.Reset();
            AltPrimaryState.adapterConnectedEvent.Reset();
            AltPrimaryState.adapterDisconnectedEvent.Reset();
            TargetState.adapterConnectedEvent.Reset();
            TargetState.adapterDisconnectedEvent.Reset();
        }

		/// <summary>
		/// Takes the primary MAC, in order, from the cached value, the registry, then the adapter's
		/// own address, writing that last one to the registry so later runs find it. Example: with
		/// the registry empty and the adapter reporting an address, that address is cached and
		/// stored. If the refreshed adapter then reports no address, the cached one is put back
		/// onto it. Does nothing while there is no primary adapter.
		/// </summary>
		internal void RefreshPrimaryNic()
        {
            if (null != PrimaryState.Adapter)
            {
                PrimaryState.Adapter.Refresh();
                if (String.IsNullOrEmpty(PrimaryMACAddress))
                {
                    PrimaryMACAddress = INT127Service.ReadPrimaryMacFromReg();
                    if (String.IsNullOrEmpty(PrimaryMACAddress) && !String.IsNullOrEmpty(PrimaryState.Adapter.MACAddress))
                    {
                        // First time setup.
                        PrimaryMACAddress = PrimaryState.Adapter.MACAddress;
                        INT127Service.WritePrimaryMacToReg(PrimaryMACAddress);
                    }
                }
                if (String.IsNullOrEmpty(PrimaryState.Adapter.MACAddress))
                {
                    PrimaryState.Adapter.MACAddress = PrimaryMACAddress;
                }
            }
		}

		internal String PrimaryMACAddress { get { return primaryMACAddress; } set { primaryMACAddress = value; } }
        internal QuavazoNic LastTargetNic { get { return lastTargetNic; } set {  lastTargetNic = value; } }
    }

    class DeviceEvent
    {
        internal enum DeviceEventType
        {
            unknown = -1,
            arrival = 1,
            removal
        }

        DeviceEventType type = DeviceEventType.unknown;
        String device = String.Empty;

        /// <summary>
        /// The private constructor leaves only the two-argument form for callers.
        /// </summary>
        private DeviceEvent() { }
        internal DeviceEvent(DeviceEventType type, String device) { this.type = type; this.device = device; }

        internal DeviceEventType Type { get { return type; } set { type = value; } }
        internal String Device { get { return device; } set { device = value; } }
    }

    class DeviceEventArgs : EventArgs
    {
        public DeviceEvent deviceEvent { get; set; }
    }

    class DeviceEventsList
    {
        Thread listProcessorThread;
        EventWaitHandle insertEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        EventWaitHandle terminateEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        List<DeviceEvent> eventsList = new List<DeviceEvent>();
        readonly Object listLock = new object();
        bool terminated = false;
        public EventHandler DeviceEvent;

        /// <summary>
        /// The worker thread starts as soon as the list is constructed, so events can be pushed
        /// right away.
        /// </summary>
        internal DeviceEventsList()
        {
            listProcessorThread = new Thread(new ThreadStart(ListProcessorThreadFn));
            listProcessorThread.Start();
        }

        protected void ListProcessorThreadFn()
        {
            WaitHandle[] awaitableEvents = new WaitHandle[] { terminateEvent, insertEvent };

            do
            {
                // WaitAny reports the lowest signalled index, so terminate wins when both are set;
                // the queue is still drained once more before the loop exits.
                int eventState = WaitHandle.WaitAny(awaitableEvents);
                lock (listLock)
                {
                    if (eventState == 0)
                    { terminated = true; }

                }
                DeviceEvent devEvent;

                while (null != (devEvent = PopEvent()))
                {
                    OnDeviceEvent(devEvent);
                }
            } while (!terminated);
            lock (listLock)
            {
                eventsList.Clear();
            }
        }

        private DeviceEvent PopEvent()
        {
            DeviceEvent retEv = null;
            lock (listLock)
            {
                if (0 < eventsList.Count)
                {
                    retEv = eventsList[0];
                    eventsList.RemoveAt(0);
                }
                else
                {
                    // Resetting under the same lock that PushEvent holds for Add and Set means no
                    // insertion can fall between finding the list empty and resetting the event,
                    // so a queued event is never left without a signal.
                    insertEvent.Reset();
                }
            }
            return retEv;
        }

        /// <summary>
        /// Null items are ignored, and items pushed after the worker has seen the terminate signal
        /// are dropped.
        /// </summary>
        public void PushEvent(DeviceEvent item)
        {
            if (null != item)
            {
                lock (listLock)
                {
                    if (!terminated)
                    {
                        eventsList.Add(item);
                        insertEvent.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Blocks until the worker drains the queue and exits; a second call does nothing. It must
        /// not be called from a DeviceEvent handler, since the worker would then wait on itself.
        /// </summary>
        public void Terminate()
        {
            if (null != listProcessorThread)
            {
                terminateEvent.Set();
                listProcessorThread.Join();
                listProcessorThread = null;
            }
        }

        /// <summary>
        /// Runs on the worker thread outside the list lock, one event at a time, so a handler may
        /// push new events, and a slow handler delays every later event.
        /// </summary>
        private void OnDeviceEvent(DeviceEvent deviceEvent)
        {
            if (null != deviceEvent)
            {
                var e = new DeviceEventArgs { deviceEvent = deviceEvent };
                DeviceEvent?.Invoke(this, e);
            }
        }
    }
}

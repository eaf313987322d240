/*
 * Carries the service state as a bit set, plus the current MAC address and a pass-through flag, as
 * a JSON pipe message. The State setter keeps OK consistent with the other bits, and assigning
 * CurrentMac toggles DockDisconnected through that setter.
 */
using System;

using ACDeviceLib;
using IxneFenLib;
using CyriBex;

namespace INT127Pipes
{
    public class INT127Status : PipeMessage<INT127Status>
    {
        public enum ServiceState : Int32
        {
            /// <summary>
            /// Unknown has all low 16 bits set, and the State setter also uses it as a mask that
            /// drops any bit above them.
            /// </summary>
            Unknown = 0xFFFF,
            PrimaryAdapterNotFound = 0x01,
            DockDisconnected = 0x02,
            NoService = 0x04,
            OK = 0x08,
            Terminate = 0x10,
            Default = PrimaryAdapterNotFound | DockDisconnected | NoService
        }

        private readonly String noMacAddress = @"XX:XX:XX:XX:XX:XX";
        private String currentMac = String.Empty;
        private ServiceState state = ServiceState.Default;
        private Boolean enablePassThru = false;

        public Boolean EnablePassThru { get { return enablePassThru; } set { enablePassThru = value; } }

		public String CurrentMac
        {
            get { return String.IsNullOrEmpty(currentMac) ? noMacAddress : currentMac; }
            set
            {
                currentMac = value;
                if (String.IsNullOrEmpty(currentMac))
                {
                    State |= ServiceState.DockDisconnected;
                }
                else
                {
                    State &= ~ServiceState.DockDisconnected;
                }
            }
        }

        /// <summary>
        /// OK is recomputed on every assignment and is set only when no other bit remains. Example:
        /// Default is 0x07, clearing DockDisconnected gives 0x05 and OK stays off, while assigning
        /// 0 yields 0x08 (OK).
        /// </summary>
        public ServiceState State { get { return state;  } set { state = value & ServiceState.Unknown; if ((state & ~(ServiceState.OK)) == 0) { state |= ServiceState.OK; } else { state &= ~ServiceState.OK; } } }

        public INT127Status() : base() { }
        public INT127Status(String asJson) : base(asJson) { }
        public INT127Status(INT127Status rhs)
        {
            // Copies fields directly, so the State normalization is not applied here.
            this.state = rhs.state; this.currentMac = rhs.currentMac; this.enablePassThru = rhs.enablePassThru;
        }

        /// <summary>
        /// Assigns fields directly, so deserialized state bits are kept as received, without the OK
        /// recomputation.
        /// </summary>
        protected override void FromJson(INT127Status rhs)
        {
            state = rhs.state; currentMac = rhs.currentMac; enablePassThru = rhs.enablePassThru;
        }

        public static INT127Status CastTo(object obj) { return (INT127Status)obj; }

        public static INT127Status CreateInstance(string fromJson)
        {
            return new INT127Status(fromJson);
        }
    }
}

/*
 * Holds one service command and an integer setting for sending over a pipe as JSON; construction
 * from a JSON string goes through the base class, and FromJson copies both values from the
 * instance it is given.
 */
using System;

using ACDeviceLib;
using IxneFenLib;
using CyriBex;

namespace INT127Pipes
{
    public class INT127Command : PipeMessage<INT127Command>
    {
        /// <summary>
        /// Values after QueryStatus count up implicitly, so Terminate is 2 and EnablePassThru is 3;
        /// Unknown (-1) marks a command that was never set.
        /// </summary>
        public enum ServiceCommand : System.Int32
        {
            Unknown = -1,
            QueryStatus = 1,
            Terminate,
            EnablePassThru
        };

        private ServiceCommand command = ServiceCommand.Unknown;
        private int setting = 0;

        public ServiceCommand Command { get { return command; } set { command = value; } }
        public int Setting { get { return setting; } set { setting = value; } }

        public INT127Command() : base() { }
        public INT127Command(string asJson) : base(asJson) { }
        public INT127Command(ServiceCommand _operation, int _setting = 0)
        {
            command = _operation;
            setting = _setting;
        }

        protected override void FromJson(INT127Command rhs)
        {
            Command = rhs.Command;
            Setting = rhs.Setting;
        }

        public static INT127Command CastTo(object obj) { return (INT127Command)obj; }

        public static INT127Command CreateInstance(string fromJson)
        {
            return new INT127Command(fromJson);
        }
    }
}

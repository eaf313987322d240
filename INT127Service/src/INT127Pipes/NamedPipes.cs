/*
 * Defines the shared pipe name and a helper that wraps a command and its setting in an
 * INT127Command and sends its JSON.
 */
using CyriBex;
using ACDeviceLib;
using IxneFenLib;


namespace INT127Pipes
{
    public class NamedPipes
    {
        public static readonly string PipeName = @"INT127NotifierPipe";

        /// <summary>
        /// Returns false for a null pipe; otherwise returns what SendMessage reports.
        /// </summary>
        public static bool SendCommand(NamedPipe pipe, INT127Command.ServiceCommand operation, int setting = 0)
        {
            bool sent = false;

            if (pipe != null)
            {
                INT127Command command = new INT127Command(operation, setting);

                sent = pipe.SendMessage(command.ToJson());
            }
            return sent;
        }
    }
}

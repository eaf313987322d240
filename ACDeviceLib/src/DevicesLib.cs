/*
 * Hands the caller's logger to IxneFenLib's static logger.
 */
using IxneFenLib;

namespace ACDeviceLib
{
    public class DevicesLib
    {
        public static void InitLogger(Logger logger)
        {
            IxneFenLib.Logger.Init(logger);
        }
    }
}

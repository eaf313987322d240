/*
 * Hands the given logger to IxneFenLib's static Logger.Init.
 */
using IxneFenLib;

namespace CyriBex
{
    public class PipesLib
    {
        public static void InitLogger(Logger logger)
        {
            IxneFenLib.Logger.Init(logger);
        }
    }

}

using System.Collections.Generic;
using System.Linq;

namespace ACDeviceLib
{
    /// <summary>
    /// The machine's network adapters.
    /// </summary>
    public class NicDeviceList
    {
        public List<NicDevice> Children { get; } = WMI.Query("Win32_NetworkAdapter").Select(item => new NicDevice(item)).ToList();
    }
}

using System.Runtime.InteropServices;

namespace IxneFenLib.SetupApi
{
    /// <summary>
    /// A device node handle of the configuration manager (a DWORD); Win32.INVALID_HANDLE_VALUE
    /// when no node was found.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DEVINST
    {
        public int devnode;
    }
}

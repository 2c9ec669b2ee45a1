using System.Runtime.InteropServices;

namespace NorbeVio.Tray;

internal sealed partial class WindowsTaskbarOverlay
{
    /// <summary>
    /// Empty COM class. Creating it activates the coclass with this CLSID, and calls go through
    /// interfaces cast from the instance.
    /// </summary>
    [ComImport]
    [Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
    [ClassInterface(ClassInterfaceType.None)]
    private class CTaskbarList
    {
    }
}

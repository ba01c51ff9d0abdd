using System;

namespace MelsaRa.AppBuster.WinApp
{
    /// <summary>
    /// Kind of an installed application, one bit each, so masks of several kinds can be tested with &amp;.
    /// </summary>
    [Flags]
    public enum ComponentType
    {
        WindowsApp = 0x0001,
        DesktopApp = 0x0002,
        StoreApp = 0x0004,
        SystemApp = 0x0008,
        FrameworkApp = 0x0010,
        HiddenApp = 0x0020,
        OrphanedApp = 0x0040,
        OrphanedDesktopApp = 0x0080
    }
}

/*
 * Reports whether the operating system is 64-bit, for picking registry views.
 */
using System;

namespace MelsaRa.AppBuster.WinApp
{
    internal static class Globals
    {
        public static bool Is64BitOS { get { return Environment.Is64BitOperatingSystem; } }
    }
}

using System;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.AppBuster.WinApp.Logic.MSI
{
    public static class RegAPIWrapper
    {

        /// <summary>
        /// Reads the last write time of a key under the given hive and registry view; DateTime.MinValue,
        /// the value of a date that is not known, when the key can't be opened.
        /// </summary>
        public static DateTime GetRegKeyLastWriteTime(RegistryView registryView, RegistryHive hive, string regkeyname)
        {
            SafeRegistryHandle key = null;
            SafeRegistryHandle subKey = null;
            switch (hive)
            {
                case RegistryHive.ClassesRoot:
                    key = new SafeRegistryHandle(NativeMethods.HKEY_CLASSES_ROOT, true);
                    break;
                case RegistryHive.CurrentUser:
                    key = new SafeRegistryHandle(NativeMethods.HKEY_CURRENT_USER, true);
                    break;
                case RegistryHive.LocalMachine:
                    key = new SafeRegistryHandle(NativeMethods.HKEY_LOCAL_MACHINE, true);
                    break;
                case RegistryHive.Users:
                    key = new SafeRegistryHandle(NativeMethods.HKEY_USERS, true);
                    break;
                case RegistryHive.PerformanceData:
                    key = new SafeRegistryHandle(NativeMethods.HKEY_PERFORMANCE_DATA, true);
                    break;
                case RegistryHive.CurrentConfig:
                    key = new SafeRegistryHandle(NativeMethods.HKEY_CURRENT_CONFIG, true);
                    break;
                case (RegistryHive)unchecked((int)0x80000006): // DynData, which .NET no longer names
                    key = new SafeRegistryHandle(NativeMethods.HKEY_DYN_DATA, true);
                    break;
            }

            try
            {
                // Zero leaves the view choice to the default of the process.
                uint wow = 0;
                if (registryView ==
                    RegistryView.Registry64) //this folder is just for 32bit software. but windows is by default using the 64 folder for searching for software
                {
                    wow = NativeMethods.KEY_WOW64_64KEY;
                }

                if (registryView ==
                    RegistryView.Registry32) //this folder is just for 32bit software. but windows is by default using the 64 folder for searching for software
                {
                    wow = NativeMethods.KEY_WOW64_32KEY;
                }

                if (NativeMethods.RegOpenKeyEx(key, regkeyname, 0, NativeMethods.KEY_READ | wow, out subKey) != 0)
                    return DateTime.MinValue;
                uint classLength = 0;
                uint subKeyCount = 0;
                uint[] lastWriteTimeBuffer = new uint[2];
                NativeMethods.RegQueryInfoKey(subKey, null, null, IntPtr.Zero, ref subKeyCount, null, null,
                    ref classLength,
                    null, null, null, lastWriteTimeBuffer);

                // The FILETIME low part is in element 0 and the high part in element 1, e.g. high
                // 1 and low 5 give 4294967301 ticks.
                long lastwritetimeraw = ((long)lastWriteTimeBuffer[1] << 32) + lastWriteTimeBuffer[0];
                return DateTime.FromFileTime(lastwritetimeraw);
            }
            finally
            {
                subKey?.Dispose();
                // Closes the predefined root handle that was wrapped with ownership.
                if (key != null && !key.IsClosed)
                {
                    key.Close();
                }
            }
        }
    }
}

using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MelsaRa.AppBuster.WinApp.Logic
{
    /// <summary>
    /// Resolves indirect strings (ms-resource references) of store app manifests.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern int SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, int cchOutBuf, IntPtr ppvReserved);

        /// <summary>The string stored under key in the resources.pri file, or null when it can't be resolved.</summary>
        public static string ExtractStringFromPRIFile(string priFile, string key)
        {
            StringBuilder outBuff = new StringBuilder(1024);
            if (SHLoadIndirectString("@{" + priFile + "? " + key + "}", outBuff, outBuff.Capacity, IntPtr.Zero) == 0)
            {
                return outBuff.ToString();
            }
            return null;
        }
    }
}
